/*
 * Builds the launcher window and, when it is first shown, runs three jobs at once: downloading the
 * hero background, refreshing the events card and checking for a newer launcher. Every child
 * control sits inside the hero panel, which fills the window, so each control's anchor is measured
 * against the panel's edges. The Play button writes client defaults for the screen the window is
 * on, starts the configured executable from the client folder and then passes the process to
 * ClientDefaults to fit its window. Each job catches its own exceptions and either logs them,
 * shows a message box or writes the status label, so Task.WhenAll never sees a failure.
 */
using System.Diagnostics;

namespace TelviMex;

/// <summary>
/// The launcher window: the hero panel with the weekly events card, the Play button and the
/// launcher's self-update status.
/// </summary>
internal sealed class LauncherForm : Form
{
    /// <summary>
    /// Shared by every instance; the 30-second timeout applies to the hero image download, which is
    /// the only request made through this client here.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly LauncherConfig _config;
    private readonly LauncherSelfUpdater _updater = new();
    private readonly HeroPanel _hero = new() { Dock = DockStyle.Fill };
    private readonly EventCalendarCard _events;
    /// <summary>
    /// Button geometry against the 1000x600 client area: 756 + 220 = 976 leaves a 24 px right
    /// margin, and 516 + 56 = 572 leaves 28 px below.
    /// </summary>
    private readonly Button _play = new()
    {
        Text = "ابدأ اللعب", Bounds = new Rectangle(756, 516, 220, 56), Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
        FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(12, 104, 181), ForeColor = Color.White,
        Font = new Font("Segoe UI", 16, FontStyle.Bold, GraphicsUnit.Pixel)
    };
    /// <summary>
    /// Empty until an update starts or fails; its top at 516 lines up with the Play button, and the
    /// progress bar sits under it at 548.
    /// </summary>
    private readonly Label _status = new()
    {
        Bounds = new Rectangle(24, 516, 700, 24), Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
        BackColor = Color.Transparent, ForeColor = Color.LightSteelBlue
    };
    /// <summary>
    /// Hidden until a download starts. The bar keeps its default range of 0 to 100, so the percent
    /// values from the download can be assigned directly.
    /// </summary>
    private readonly ProgressBar _progress = new()
    {
        Bounds = new Rectangle(24, 548, 700, 16), Anchor = AnchorStyles.Bottom | AnchorStyles.Left, Visible = false
    };

    internal LauncherForm(LauncherConfig config)
    {
        _config = config;
        Text = "DordeLor2";
        ClientSize = new Size(1000, 600);
        StartPosition = FormStartPosition.CenterScreen;
        // Placed with the same 24 px right margin as the Play button: 688 + 288 = 976; it spans 24
        // to 395 vertically.
        _events = new EventCalendarCard
        {
            Url = config.EventsUrl, Preview = config.EventsPreview,
            Bounds = new Rectangle(688, 24, 288, 371), Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        // The panel takes the window's size first, so the anchors keep the children where they are.
        Controls.Add(_hero);
        // The controls are children of the hero panel, not the form, so they are drawn over its
        // background image.
        _hero.Controls.AddRange(new Control[] { _events, _play, _status, _progress });
        // PlayAsync catches every exception itself, so nothing escapes this async event handler.
        _play.Click += async (_, _) => await PlayAsync();
        // The card's own timer reloads the feed later.
        Shown += async (_, _) => await Task.WhenAll(LoadHeroAsync(), _events.RefreshAsync(), UpdateAsync());
    }

    private async Task LoadHeroAsync()
    {
        try
        {
            // Image.FromStream needs a seekable stream, so the downloaded bytes are wrapped in
            // memory. The stream and the image are both disposed as soon as SetBackgroundImage
            // returns.
            using var stream = new MemoryStream(await Http.GetByteArrayAsync(_config.HeroImageUrl));
            using var image = Image.FromStream(stream);
            _hero.SetBackgroundImage(image);
        }
        catch (Exception exception)
        {
            // A failed download or an unreadable image is only logged. The launcher stays usable
            // without the background.
            LauncherLog.Warn("Hero image could not be loaded: " + exception.Message);
        }
    }

    private async Task PlayAsync()
    {
        // The resolution written and the window fit come from the screen the launcher is on, which
        // need not be the primary screen.
        var bounds = Screen.FromControl(this).Bounds;
        try
        {
            // An IOException here means the game is running from the client folder: it is shown
            // below and the game is not started.
            if (!ClientDefaults.Apply(bounds))
                LauncherLog.Warn($"Client defaults were not confirmed for {bounds.Width}x{bounds.Height}.");
            var root = ClientPaths.Root;
            // GameExe is relative to the client root. The working directory is set to that root,
            // so paths the game opens relative to itself resolve there; the Play test checks this
            // with pwd.
            var exe = Path.Combine(root, _config.GameExe);
            if (!File.Exists(exe))
                throw new FileNotFoundException("ملف اللعبة غير موجود: " + exe);
            var process = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = root, UseShellExecute = false });
            LauncherLog.Info("Game started: " + exe);
            // Process.Start can return null. In that case the start is still logged and only the
            // window fit is skipped.
            if (process != null) await ClientDefaults.FitWindowAsync(process, bounds);
        }
        catch (Exception exception)
        {
            LauncherLog.Error("Game could not be started", exception);
            // The message box is modal to the launcher and shows the raw exception text, including
            // the not-found message built above.
            MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task UpdateAsync()
    {
        try
        {
            // There is no way to cancel the check or the download from this window.
            var manifest = await _updater.GetManifestAsync(_config.LauncherUpdateManifestUrl, CancellationToken.None);
            // When there is no manifest, or the remote version is not newer (for example "1.3"
            // against "1.3.5"), the status label and progress bar stay untouched.
            if (manifest == null || !LauncherSelfUpdater.IsNewer(_config.LauncherVersion, manifest.Version)) return;
            _status.Text = "جاري تحديث الباتشر إلى الإصدار " + manifest.Version;
            _progress.Visible = true;
            // The Progress<double> is created here on the UI thread, so its callback runs there.
            // The cast truncates the percent, so 99.7 shows as 99.
            var file = await _updater.DownloadUpdateAsync(manifest, new Progress<double>(percent => _progress.Value = (int)percent), CancellationToken.None);
            _updater.ApplyUpdateAndRestart(file);
        }
        catch (Exception exception)
        {
            // Any failure, including an HTTP 404 for the manifest, hides the bar and puts the
            // message in the status label. The window test expects exactly this prefix.
            LauncherLog.Error("Launcher update failed", exception);
            _progress.Visible = false;
            _status.Text = "تعذر تحديث الباتشر: " + exception.Message;
        }
    }
}
