/*
 * Shared test plumbing for the whole assembly. The assembly attribute runs every test one at a
 * time, because the tests share the client folder, the asset files and one UI thread. LocalServer
 * gives each test a loopback HTTP endpoint, and tests may change its Files map between requests.
 * Ui queues work onto a single background STA thread that has a Windows Forms synchronization
 * context. It also pumps messages until a condition holds, reads pixels, sends clicks and builds
 * solid-colour PNGs for the visual checks.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelviMex.Tests;

/// <summary>
/// Serves fixed files on 127.0.0.1 for the launcher's downloads; any other path gets 404.
/// </summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keys are request paths without the leading slash, such as "events.json". Tests replace
    /// entries while the server is running.
    /// </summary>
    internal readonly Dictionary<string, byte[]> Files = new();
    internal readonly string Url;

    internal LocalServer()
    {
        // Binding port 0 makes the OS choose a free port; the probe reads it and releases it so
        // HttpListener can take it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The serve loop runs on the thread pool and is not awaited.
        Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            // Only AbsolutePath is matched, so query strings are ignored.
            if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var body))
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            else context.Response.StatusCode = 404;
            // Closing the response sends it; unknown paths get a 404 with an empty body.
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

internal static class Ui
{
    /// <summary>
    /// Work items queued from any thread and run in order by the one UI thread.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();

    /// One thread makes and drives every control, as the launcher's one UI thread does: Mono posts
    /// the awaits' continuations to the first thread that made a control.
    static Ui()
    {
        var thread = new Thread(() =>
        {
            // Set on the UI thread itself, so awaits started there resume on it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // GetConsumingEnumerable blocks while the queue is empty; the loop never ends, and the
            // background flag lets the process exit.
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal static void OnUiThread(Action body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        // The caller blocks until the item has run. An exception is carried back instead of
        // killing the UI thread.
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception exception) { error = exception; }
            finally { done.Set(); }
        });
        done.Wait();
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace, so a failed
        // assertion is reported where it happened.
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// Runs the window messages until done or 15 seconds.
    internal static void PumpUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        // After 15000 ms the loop simply returns; the test's own assertions then report the
        // failure.
        while (!done() && clock.ElapsedMilliseconds < 15000)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    internal static Color Pixel(Control control, int x, int y)
    {
        using var bitmap = new Bitmap(control.Width, control.Height);
        // DrawToBitmap renders the control together with its children, so the pixel includes
        // anything drawn on top of it.
        control.DrawToBitmap(bitmap, new Rectangle(0, 0, control.Width, control.Height));
        return bitmap.GetPixel(x, y);
    }

    /// <summary>
    /// Calls the protected OnMouseClick through reflection, so the control's click handling runs
    /// without a real mouse or a shown window.
    /// </summary>
    internal static void Click(Control control, int x, int y) =>
        typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });

    internal static byte[] Png(Color color, int width = 64, int height = 64)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(color);
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// The loose thresholds still accept red after drawing has blended or darkened it.
    /// </summary>
    internal static bool IsRed(Color color) => color.R > 150 && color.G < 80 && color.B < 80;
}
