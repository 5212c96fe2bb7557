/*
 * Shared test helpers. FakeGa4Handler records every request and answers through a replaceable
 * Respond delegate; ListLogger gathers messages; FakeNetworkMonitor raises connectivity changes on
 * demand; TestSupport builds requests and folders, polls for conditions and reads the session
 * file. Concurrent queues are used because the service writes to them from other threads while a
 * test reads them.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.GA4Analytics.Tests;

/// <summary>Stands for the GA4 server: records each request and answers with <see cref="Respond"/>.</summary>
internal sealed class FakeGa4Handler : HttpMessageHandler
{
    public ConcurrentQueue<(HttpMethod Method, Uri Uri, string Body)> Requests { get; } = new();

    public Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> Respond { get; set; } = Succeed;

    /// <summary>
    /// Flattens the events arrays of POST bodies only, and is re-evaluated on each read, so it
    /// reflects every request made so far.
    /// </summary>
    public IEnumerable<JsonNode> PostedEvents =>
        Requests.Where(r => r.Method == HttpMethod.Post)
            .SelectMany(r => JsonNode.Parse(r.Body)!["events"]!.AsArray()!);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read and recorded before Respond runs, so a request is logged even when
        // Respond fails or never completes; requests without content record an empty string.
        string body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Enqueue((request.Method, request.RequestUri!, body));
        return await Respond(request, cancellationToken);
    }

    public static Task<HttpResponseMessage> Succeed(HttpRequestMessage request, CancellationToken token)
        => Task.FromResult(new HttpResponseMessage(HttpStatusCode.NoContent));

    public static Task<HttpResponseMessage> Fail(HttpRequestMessage request, CancellationToken token)
        => Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
}

internal sealed class ListLogger : ILogger
{
    public ConcurrentQueue<string> Errors { get; } = new();
    public ConcurrentQueue<string> Infos { get; } = new();

    public void LogError(string message) => Errors.Enqueue(message);
    public void LogInfo(string message) => Infos.Enqueue(message);
}

internal sealed class FakeNetworkMonitor : INetworkMonitor
{
    public NetworkConnectivityLevel ConnectivityLevel { get; set; }

    public event EventHandler<EventArgs> NetworkStatusChanged;

    public void Raise(NetworkConnectivityLevel level)
    {
        // The level is set before the event fires so that handlers reading ConnectivityLevel see
        // the new value.
        ConnectivityLevel = level;
        NetworkStatusChanged?.Invoke(this, EventArgs.Empty);
    }
}

internal static class TestSupport
{
    public static readonly TransportConfig Config = new("G-TEST", "secret");

    public static string NewAppDataFolder() =>
        Path.Combine(Path.GetTempPath(), "ga4-tests", Guid.NewGuid().ToString("N"));

    public static EventRequest Request(string eventName, TimeProvider time) =>
        new EventRequest.Factory.FactoryBuilder().SetClientId("client-1").Build()
            .Build(new Event.Builder(eventName, time).Build());

    /// <summary>Polls until the condition holds, doing <paramref name="step"/> between polls.</summary>
    public static void WaitUntil(Func<bool> condition, Action step = null, int timeoutMs = 10000)
    {
        // Uses the wall clock rather than the test's time provider, so advancing that provider
        // inside step never shortens the timeout.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Condition not met in time.");
            // The step runs only after a failed check and before the 20 ms sleep.
            step?.Invoke();
            Thread.Sleep(20);
        }
    }

    public static (long SessionId, long LastActive) ReadSessionFile(string appDataFolder)
    {
        // FileShare.ReadWrite lets the read open the file even while another handle has it open
        // for writing.
        using var stream = new FileStream(Path.Combine(appDataFolder, "Session.dat"),
            FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // The file starts with two Int64 values, the session id at offset 0 and the last-active
        // time at offset 8, read in the machine's byte order by BitConverter.
        var bytes = new byte[16];
        stream.ReadExactly(bytes);
        return (BitConverter.ToInt64(bytes, 0), BitConverter.ToInt64(bytes, 8));
    }
}
