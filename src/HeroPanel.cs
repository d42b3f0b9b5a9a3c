/*
 * Paints a header panel, either as a downloaded image scaled to cover the whole client area under
 * a horizontal dark gradient, or, when no image has been set, as a blue gradient with a faint glow
 * ellipse near the right edge. A 1-pixel border is drawn in both cases.
 */
namespace TelviMex;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

public sealed class HeroPanel : Panel {
    private Image? _remoteBackground;
    public HeroPanel() { DoubleBuffered = true; }

    public void SetBackgroundImage(Image image) {
        _remoteBackground?.Dispose();
        // The panel keeps its own clone, so the caller may dispose the image it passed in. The
        // previous clone is released first.
        _remoteBackground = (Image)image.Clone();
        Invalidate();
    }

    protected override void Dispose(bool disposing) {
        if (disposing) _remoteBackground?.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (_remoteBackground is not null) {
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            DrawCover(e.Graphics, _remoteBackground, ClientRectangle);
            using LinearGradientBrush overlay = new(ClientRectangle,
                Color.FromArgb(185, 5, 16, 28), Color.FromArgb(35, 5, 16, 28),
                LinearGradientMode.Horizontal);
            e.Graphics.FillRectangle(overlay, ClientRectangle);
        } else {
            using LinearGradientBrush background = new(ClientRectangle,
                Color.FromArgb(12, 43, 74), Color.FromArgb(5, 16, 28),
                LinearGradientMode.Horizontal);
            e.Graphics.FillRectangle(background, ClientRectangle);
            using SolidBrush glowBrush = new(Color.FromArgb(25, 45, 120, 255));
            e.Graphics.FillEllipse(glowBrush, Width - 420, -150, 500, 500);
        }
        using Pen border = new(Color.FromArgb(50, 98, 168), 1);
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }

    private static void DrawCover(Graphics g, Image image, Rectangle bounds) {
        // Takes the larger of the two scale ratios so the image fills both dimensions, then
        // centres it and lets the overflow fall outside. Example: 1600×900 into 800×300 gives
        // ratios 0.5 and 0.333, so it draws at 800×450 with y = (300−450)/2 = −75.
        float scale = Math.Max((float)bounds.Width / image.Width,
            (float)bounds.Height / image.Height);
        int drawWidth = (int)(image.Width * scale);
        int drawHeight = (int)(image.Height * scale);
        int x = bounds.X + (bounds.Width - drawWidth) / 2;
        int y = bounds.Y + (bounds.Height - drawHeight) / 2;
        g.DrawImage(image, new Rectangle(x, y, drawWidth, drawHeight));
    }
}
