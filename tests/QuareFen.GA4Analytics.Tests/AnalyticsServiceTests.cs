/*
 * Drives AnalyticsService end to end against FakeGa4Handler, a FakeTimeProvider and ListLogger,
 * with a fresh temporary app-data folder per test. The service delivers events off the test
 * thread, so each test polls with WaitUntil for posted events, log lines or the pending-events
 * file instead of asserting at once. Several tests create a new service on the same folder in
 * turn, to check that the session file and the pending-events file carry state from one run to the
 * next. Session expiry, staleness and retry intervals move only when the test calls time.Advance.
 */
using System.Net;
using Microsoft.Extensions.Time.Testing;
using QuareFen.Core.Contracts.Interfaces;
using Xunit;
using static QuareFen.GA4Analytics.Tests.TestSupport;

namespace QuareFen.GA4Analytics.Tests;

public class AnalyticsServiceTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own folder,
    /// clock, handler and logger.
    /// </summary>
    private readonly string folder = NewAppDataFolder();
    /// <summary>
    /// A fixed start instant keeps the session ids predictable, because the tests expect each new
    /// session id to be the clock's Unix seconds at the moment the session starts.
    /// </summary>
    private readonly FakeTimeProvider time = new(new DateTimeOffset(2026, 12, 1, 12, 0, 0, TimeSpan.Zero));
    private readonly FakeGa4Handler handler = new();
    private readonly ListLogger logger = new();

    private AnalyticsService NewService(INetworkMonitor monitor = null) =>
        new(folder, logger, handler, time, monitor);

    private string PendingEventsFile => EventStore.GetFilePath(folder);

    /// <summary>
    /// Pass target when the service was built with a handler other than the field's, as the
    /// staleness test does, so the wait watches the right request log.
    /// </summary>
    private void SendAndWait(AnalyticsService service, string eventName, FakeGa4Handler target = null)
    {
        service.SendEvent(Request(eventName, time), Config);
        WaitUntil(() => (target ?? handler).PostedEvents.Any(e => (string)e["name"] == eventName));
    }

    private System.Text.Json.Nodes.JsonNode Posted(string eventName) =>
        handler.PostedEvents.Last(e => (string)e["name"] == eventName);

    [Fact]
    public void SendEvent_PostsToCollect_WithSessionParams()
    {
        using (var service = NewService())
            SendAndWait(service, "file_open");

        // Single also proves that a successful send made no retry and no extra HEAD request.
        var request = handler.Requests.Single();
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("/mp/collect?measurement_id=G-TEST&api_secret=secret", request.Uri.PathAndQuery);
        var parameters = Posted("file_open")["params"]!;
        Assert.Equal(time.GetUtcNow().ToUnixTimeSeconds(), (long)parameters["session_id"]);
        Assert.NotNull(parameters["engagement_time_msec"]);
    }

    [Fact]
    public void DebugConfig_PostsToDebugCollect_AndLogsValidationMessages()
    {
        // The debug response carries one validation message; the test expects it logged as an
        // error in the form "[code] description (field: path)".
        handler.Respond = (_, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(
                """{"validationMessages":[{"fieldPath":"events","description":"Bad name","validationCode":"NAME_INVALID"}]}"""),
        });

        using (var service = NewService())
        {
            // debug: true must route the post to /debug/mp/collect, and the server's reply is what
            // yields the logged validation error.
            service.SendEvent(Request("9bad", time), new TransportConfig("G-TEST", "secret", debug: true));
            WaitUntil(() => logger.Errors.Any(e => e.Contains("[NAME_INVALID] Bad name (field: events)")));
        }

        Assert.StartsWith("/debug/mp/collect?", handler.Requests.Single().Uri.PathAndQuery);
    }

    [Fact]
    public void Session_IsKeptWithin30Minutes_AndRenewedAfterIdle()
    {
        long firstId = time.GetUtcNow().ToUnixTimeSeconds();
        using (var service = NewService())
            SendAndWait(service, "first");

        // A new service 29 minutes later still reuses the first session id, because less than 30
        // minutes have passed since the last activity.
        time.Advance(TimeSpan.FromMinutes(29));
        using (var service = NewService())
            SendAndWait(service, "second");

        // Idle time counts from the second event, so 31 more minutes (60 in all) is past the
        // limit, and the third event must carry a new id equal to the current Unix seconds.
        time.Advance(TimeSpan.FromMinutes(31));
        using (var service = NewService())
            SendAndWait(service, "third");

        Assert.Equal(firstId, (long)Posted("first")["params"]!["session_id"]);
        Assert.Equal(firstId, (long)Posted("second")["params"]!["session_id"]);
        Assert.Equal(time.GetUtcNow().ToUnixTimeSeconds(), (long)Posted("third")["params"]!["session_id"]);
    }

    /// <summary>
    /// The Fail handler answers 503, so the send fails and the event must land in the
    /// pending-events file before the service is disposed at the end of the method.
    /// </summary>
    private void PersistOffline(string eventName)
    {
        handler.Respond = FakeGa4Handler.Fail;
        using var service = NewService();
        service.SendEvent(Request(eventName, time), Config);
        WaitUntil(() => File.Exists(PendingEventsFile));
    }

    [Fact]
    public void FailedSend_IsPersisted_AndSentByTheNextRun_UnlessOlderThan72Hours()
    {
        PersistOffline("offline");
        Assert.Contains("\"offline\"", File.ReadAllText(PendingEventsFile));

        // The next run must post both the new event and the persisted one, then delete the file
        // once nothing is left pending.
        handler.Respond = FakeGa4Handler.Succeed;
        using (var service = NewService())
            SendAndWait(service, "online");
        Assert.Contains(handler.PostedEvents, e => (string)e["name"] == "offline");
        Assert.False(File.Exists(PendingEventsFile));

        PersistOffline("stale");

        // 73 hours is past the 72-hour limit, so the persisted "stale" event must be dropped and
        // logged as discarded, not sent; a separate handler keeps earlier posts out of the check.
        time.Advance(TimeSpan.FromHours(73));
        var later = new FakeGa4Handler();
        using (var service = new AnalyticsService(folder, logger, later, time))
            SendAndWait(service, "fresh", later);
        Assert.DoesNotContain(later.PostedEvents, e => (string)e["name"] == "stale");
        Assert.Contains(logger.Infos, m => m.Contains("Discarded 1 stale event(s)"));
    }

    [Fact]
    public void ShutdownBeforePersistedEventsAreLoaded_KeepsThemOnDisk()
    {
        PersistOffline("earlier");
        // Clearing earlier messages ensures the "during shutdown" wait sees only messages from
        // this run.
        logger.Infos.Clear();

        var service = NewService();
        // The name embeds the folder's Fnv1aHash as eight hex digits, which must match the mutex
        // the service uses to guard the store file.
        using (var storeMutex = new Mutex(false, $@"Local\QuareFen_GA4_EventStore_{AnalyticsService.Fnv1aHash(folder):X8}"))
        {
            // Hold the pending-events file so the sending loop loads it only after shutdown.
            storeMutex.WaitOne();
            service.SendEvent(Request("last", time), Config);
            // Shutdown with a 500 ms limit returns while the store is still locked, so the loop
            // can only load the file after shutdown has begun and must keep both events on disk.
            service.Shutdown(timeoutMs: 500);
            storeMutex.ReleaseMutex();
        }
        WaitUntil(() => logger.Infos.Any(m => m.Contains("during shutdown")));
        service.Dispose();

        string pending = File.ReadAllText(PendingEventsFile);
        Assert.Contains("\"earlier\"", pending);
        Assert.Contains("\"last\"", pending);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FailedSend_IsRetried_WhenIntervalPassesOrNetworkReturns(bool withMonitor)
    {
        // Without a monitor, only the retry interval, driven by time.Advance, can trigger the
        // resend; with one, a connectivity change is raised.
        var monitor = withMonitor ? new FakeNetworkMonitor() : null;
        handler.Respond = FakeGa4Handler.Fail;
        using var service = NewService(monitor);
        service.SendEvent(Request("retried", time), Config);
        WaitUntil(() => File.Exists(PendingEventsFile));

        handler.Respond = FakeGa4Handler.Succeed;
        // Counting POSTs first lets the wait detect a new POST rather than the failed one.
        int posts = handler.Requests.Count(r => r.Method == HttpMethod.Post);
        Action step = withMonitor
            ? () => monitor.Raise(NetworkConnectivityLevel.InternetReachable)
            : () => time.Advance(TimeSpan.FromSeconds(60));
        // The step runs on every poll, so without a monitor the clock moves another 60 seconds
        // every 20 ms until a POST arrives.
        WaitUntil(() => handler.Requests.Count(r => r.Method == HttpMethod.Post) > posts, step);

        Assert.Contains(handler.Requests, r => r.Method == HttpMethod.Head);
        Assert.False(File.Exists(PendingEventsFile));
    }

    [Fact]
    public void PausedTime_IsNotCounted_AndResumeAfterExpiry_StartsNewSession()
    {
        using var service = NewService();
        SendAndWait(service, "before_pause");
        long firstId = (long)Posted("before_pause")["params"]!["session_id"];

        service.PauseTracking();
        // One real second passes while paused, and then 31 minutes of clock time.
        Thread.Sleep(1000);
        time.Advance(TimeSpan.FromMinutes(31));
        service.ResumeTracking();
        SendAndWait(service, "after_resume");

        var parameters = Posted("after_resume")["params"]!;
        // Under 500 ms shows that the real second spent paused was not counted as engagement time.
        Assert.True((long)parameters["engagement_time_msec"] < 500);
        // Because 31 minutes passed on the clock, resuming must start a new session whose id is
        // the current Unix seconds.
        Assert.NotEqual(firstId, (long)parameters["session_id"]);
        Assert.Equal(time.GetUtcNow().ToUnixTimeSeconds(), (long)parameters["session_id"]);
    }

    [Fact]
    public void Heartbeat_RefreshesLastActiveTime_EachMinute()
    {
        using var service = NewService();
        SendAndWait(service, "active");
        long start = time.GetUtcNow().ToUnixTimeSeconds();
        // The session file holds the session's last-active time in Unix seconds, written when the
        // event was sent.
        Assert.Equal(start, ReadSessionFile(folder).LastActive);

        time.Advance(TimeSpan.FromMinutes(1));
        // One minute later the heartbeat must rewrite it as start + 60 without any new event.
        WaitUntil(() => ReadSessionFile(folder).LastActive == start + 60);
    }

    [Fact]
    public void Dispose_PersistsEveryEventQueuedJustBefore()
    {
        // Fail makes every delivery attempt fail, so all five events must end up on disk.
        handler.Respond = FakeGa4Handler.Fail;
        using (var service = NewService())
        {
            for (int i = 0; i < 5; i++)
                service.SendEvent(Request($"queued_{i}", time), Config);
        }

        // The service is disposed right after queuing, so this checks that none of the five events
        // is lost at disposal.
        string pending = File.ReadAllText(PendingEventsFile);
        for (int i = 0; i < 5; i++)
            Assert.Contains($"\"queued_{i}\"", pending);
    }
}
