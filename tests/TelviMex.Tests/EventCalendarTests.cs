/*
 * Drives EventCalendarCard on the shared UI thread against a local server that serves one fixed
 * week. Results are read from a single pixel: a plain red icon is written for the experience
 * event, so the icon spot at 144,159 is red only while that event is shown. The tests cover
 * loading the feed and keeping it after bad reloads, arrow and day-tab navigation, the week dialog
 * from the bottom row, and the static helpers Riyadh and OnDay.
 */
using System.Text;

namespace TelviMex.Tests;

public class EventCalendarTests : IDisposable
{
    // Sunday 13/12/2026 00:00 in Saudi time; the experience event, whose icon the tests paint red,
    // comes first on that day and the Okey event second. The other six days have none.
    private const long WeekStart = 1797109200;
    /// <summary>
    /// The feed lists the later Okey event first, so the experience event being shown first proves
    /// the card does not just take the feed's order. Relative to the week start, experience runs
    /// from 64800 s (18 h) to 20 h, and Okey from 20 h to 22 h.
    /// </summary>
    private const string Week = "{\"week_start\":1797109200,\"events\":[" +
        "{\"id\":2,\"starts_at\":1797181200,\"ends_at\":1797188400,\"type\":\"OKEY_EVENT\"}," +
        "{\"id\":1,\"starts_at\":1797174000,\"ends_at\":1797181200,\"type\":\"EXP_EVENT\"}]}";
    private readonly LocalServer _server = new();
    private EventCalendarCard _card = null!;

    public EventCalendarTests()
    {
        // Overwrites the experience icon in the asset folder on disk with solid red, so the icon
        // area can be checked by colour.
        File.WriteAllBytes(Path.Combine(AssetBundle.Root, "Events", "exp_event.png"), Ui.Png(Color.Red));
        _server.Files["events.json"] = Encoding.UTF8.GetBytes(Week);
    }

    public void Dispose() => _server.Dispose();

    private void WithCard(Action test) => Ui.OnUiThread(() =>
    {
        // The card is created, used and disposed inside one work item on the UI thread.
        using (_card = new EventCalendarCard { Url = _server.Url + "events.json", Size = new Size(288, 371) }) test();
    });

    /// <summary>
    /// x = 144 is the horizontal centre of the 288 px wide card.
    /// </summary>
    private bool IconIsRed() => Ui.IsRed(Ui.Pixel(_card, 144, 159));

    private void Refresh()
    {
        var task = _card.RefreshAsync();
        // RefreshAsync continues on the UI thread, so messages must be pumped here for the task to
        // finish.
        Ui.PumpUntil(() => task.IsCompleted);
    }

    [Fact]
    public void LoadsTheFeedAndKeepsItWhenAReloadFailsOrIsTooLarge() => WithCard(() =>
    {
        // Before the first refresh nothing is loaded, so the icon spot is not red.
        Assert.False(IconIsRed());
        Refresh();
        Assert.True(IconIsRed());

        // A feed of 1001 events counts as too large, as the test name says. The reload is dropped
        // and the loaded week stays on screen.
        var events = string.Join(",", Enumerable.Range(0, 1001).Select(i => $"{{\"id\":{i},\"starts_at\":{WeekStart},\"type\":\"OKEY_EVENT\"}}"));
        _server.Files["events.json"] = Encoding.UTF8.GetBytes($"{{\"week_start\":{WeekStart},\"events\":[{events}]}}");
        Refresh();
        Assert.True(IconIsRed());

        // A 404 from the server also leaves the loaded week in place.
        _card.Url = _server.Url + "missing.json";
        Refresh();
        Assert.True(IconIsRed());
    });

    [Fact]
    public void ArrowsAndDayTabsMoveThroughEventsAndDays() => WithCard(() =>
    {
        Refresh();
        // 260,340 is the forward arrow; moving forward from the experience event shows Okey.
        Ui.Click(_card, 260, 340);
        Assert.False(IconIsRed());
        Ui.Click(_card, 20, 340);
        Assert.True(IconIsRed());
        // The tab at 66,60 selects another day, which has no events, so no icon is drawn.
        Ui.Click(_card, 66, 60);
        Assert.False(IconIsRed());
        // Back from a day's first event goes to the previous day's last event, then its first.
        Ui.Click(_card, 20, 340);
        Assert.False(IconIsRed());
        Ui.Click(_card, 20, 340);
        Assert.True(IconIsRed());
    });

    [Fact]
    public void TheBottomRowOpensTheWeekWithAllSevenDays() => WithCard(() =>
    {
        Refresh();
        var rows = new List<string>();
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // The click opens the dialog and returns only after it closes, so this timer finds the
            // open form with a ListView every 200 ms, reads its rows and closes it.
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.OfType<ListView>().Any());
            if (dialog == null) return;
            timer.Stop();
            rows.AddRange(dialog.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + " " + i.SubItems[1].Text));
            dialog.Close();
        };
        timer.Start();
        Ui.Click(_card, 144, 340);

        // Eight rows: two for the first day's events and one no-events row for each of the other
        // six days. The first nine characters identify the day, which gives seven distinct values.
        Assert.Equal(8, rows.Count);
        Assert.Equal(7, rows.Select(r => r.Substring(0, 9)).Distinct().Count());
        Assert.Equal(6, rows.Count(r => r.EndsWith("لا توجد أحداث")));
    });

    [Fact]
    public void AnEventBelongsToEachSaudiDayItOverlaps()
    {
        // Riyadh turns Unix seconds into a time of day; the week start falls exactly at hour 0.
        var day = EventCalendarCard.Riyadh(WeekStart);
        Assert.Equal(0, day.Hour);
        // An event from 23:00 to 01:00 counts on both the first day and the next.
        var acrossMidnight = new CalendarEvent { StartsAt = WeekStart + 23 * 3600, EndsAt = WeekStart + 25 * 3600 };
        Assert.True(EventCalendarCard.OnDay(acrossMidnight, day));
        Assert.True(EventCalendarCard.OnDay(acrossMidnight, day.AddDays(1)));
        // An event that ends exactly at the next midnight (86400 s) does not count on the next
        // day, because the end is exclusive.
        var endsAtMidnight = new CalendarEvent { StartsAt = WeekStart + 3600, EndsAt = WeekStart + 86400 };
        Assert.False(EventCalendarCard.OnDay(endsAtMidnight, day.AddDays(1)));
        // With no EndsAt, the event counts from its start onward: it appears on day 6 but not on
        // the day before the week start.
        var ongoing = new CalendarEvent { StartsAt = WeekStart + 3600 };
        Assert.False(EventCalendarCard.OnDay(ongoing, day.AddDays(-1)));
        Assert.True(EventCalendarCard.OnDay(ongoing, day.AddDays(6)));
    }
}
