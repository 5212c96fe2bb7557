using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.GA4Analytics
{
    /// <summary>
    /// Singleton analytics service that streams events to Google Analytics 4 (GA4) via HTTPS.
    /// Uses an unbounded <see cref="System.Threading.Channels.Channel{T}"/> queue that is
    /// drained by background stamping and sending loops. A periodic heartbeat keeps the
    /// session file fresh so the app's last active time is recorded. The loops exit when
    /// the channel is completed.
    /// Call <see cref="Shutdown"/> to gracefully stop the consumer and dump
    /// any remaining events so they are persisted for the next run.
    /// </summary>
    public sealed class AnalyticsService : IAnalyticsService
    {
        /// <summary>
        /// Shared by every POST; the utf-8 charset matches the bytes produced by
        /// SerializeToUtf8Bytes in SendAsync.
        /// </summary>
        private static readonly System.Net.Http.Headers.MediaTypeHeaderValue JsonContentType =
            new("application/json") { CharSet = "utf-8" };
        private const string Tag = "Analytics";

        // GA4 drops events older than 72 h; persisted events past that age are discarded.
        private const long MaxEventAgeMicros = 72L * 60L * 60L * 1_000_000L; // 72 hours in microseconds

        /// <summary>
        /// Used as the plain backoff delay when there is no network monitor, and as the upper bound
        /// of each wait when there is one.
        /// </summary>
        private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(60);

        /// <summary>Interval between heartbeat timestamp writes.</summary>
        internal static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(1);

        // ── Collect-URL memoization ──

        private readonly CollectUrlBuilder collectUrlBuilder = new();

        // ── Background consumer + producer ──

        private readonly Channel<ChannelMessage> channel =
            Channel.CreateUnbounded<ChannelMessage>();

        // Stamped envelopes handed from the stamping stage to the sending stage.
        private readonly Channel<Envelope> sendChannel =
            Channel.CreateUnbounded<Envelope>();

        /// <summary>
        /// Carries either an event request or an activation flag through the unbounded
        /// channel. For requests: Request is non-null and IsActive is null.
        /// For activation changes: IsActive is non-null and Request is null.
        /// The consumer dispatches on the kind, so activation changes are serialized
        /// through the same FIFO queue as events — no independent loop body and no
        /// cross-thread signaling. A <c>readonly struct</c> keeps enqueues allocation-free.
        /// </summary>
        private readonly struct ChannelMessage
        {
            public EventRequest Request { get; }
            public TransportConfig Config { get; }
            public bool? IsActive { get; }

            /// <summary>
            /// Private so only the two factories below can build a message, keeping exactly one of
            /// Request and IsActive set.
            /// </summary>
            private ChannelMessage(EventRequest request, TransportConfig config, bool? isActive)
            {
                Request = request;
                Config = config;
                IsActive = isActive;
            }

            public static ChannelMessage ForRequest(EventRequest request, TransportConfig config)
                => new(request, config, null);

            public static ChannelMessage ForActivation(bool isActive)
                => new(null, null, isActive);
        }

        private readonly CancellationTokenSource shutdownCts = new();
        /// <summary>
        /// Continuations run asynchronously so that completing this in the sending loop's finally
        /// never runs a waiter's code inline on that loop.
        /// </summary>
        private readonly TaskCompletionSource sendingDone =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        // ── Producer-side send state ──

        private readonly string appDataFolder;
        private readonly ILogger logger;
        private readonly HttpMessageHandler httpHandler;
        private readonly TimeProvider timeProvider;
        private readonly string appDataFolderHash;
        /// <summary>
        /// Created on the sending loop and stays null until the first event starts it, which is why
        /// DisposeConsumer uses a null check.
        /// </summary>
        private HttpClient httpClient;
        private readonly object startLock = new();
        private bool started;
        /// <summary>
        /// Assigned inside the start lock before the sending loop is started, so the sending loop's
        /// finally always sees it set.
        /// </summary>
        private Task stampingTask;

        // ── Event store ──

        private EventStore eventStore;

        // ── Network monitoring ──

        private readonly INetworkMonitor networkMonitor;

        private void InitializeConsumer()
        {
            httpClient = httpHandler != null
                ? new HttpClient(httpHandler)
                : new HttpClient();
        }

        private void DisposeConsumer()
        {
            httpClient?.Dispose();
        }

        // ──────────────────────────────────────────────
        //  Constructors
        // ──────────────────────────────────────────────

        /// <summary>
        /// Creates a new <see cref="AnalyticsService"/> that uses the default <see cref="HttpClient"/>.
        /// </summary>
        public AnalyticsService(string appDataFolder,
            ILogger logger, INetworkMonitor networkMonitor)
            : this(appDataFolder, logger, null, networkMonitor: networkMonitor)
        {
        }

        /// <summary>
        /// Internal testing constructor that allows injecting a custom <see cref="HttpMessageHandler"/>.
        /// </summary>
        internal AnalyticsService(string appDataFolder,
            ILogger logger, HttpMessageHandler httpHandler,
            TimeProvider timeProvider = null,
            INetworkMonitor networkMonitor = null)
        {
            this.appDataFolder = appDataFolder ?? throw new ArgumentNullException(nameof(appDataFolder));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.httpHandler = httpHandler;
            this.timeProvider = timeProvider ?? TimeProvider.System;
            // Eight uppercase hex digits of the 32-bit hash, e.g. "a" hashes to 0xE40C292C and
            // gives "E40C292C"; the same suffix goes to both EventStore and SessionFile.
            appDataFolderHash = $"{Fnv1aHash(appDataFolder):X8}";
            eventStore = new EventStore(appDataFolder, logger, appDataFolderHash);
            this.networkMonitor = networkMonitor;
        }

        // ──────────────────────────────────────────────
        //  Producer — SendEvent
        // ──────────────────────────────────────────────

        /// <inheritdoc />
        public void SendEvent(EventRequest request, TransportConfig config)
        {
            // After Shutdown has begun, events are dropped here without being logged.
            if (shutdownCts.IsCancellationRequested)
                return;

            try
            {
                EnsureStarted();
                // TryWrite on an unbounded channel fails only once the writer is completed, so a
                // race with Shutdown drops the event.
                channel.Writer.TryWrite(ChannelMessage.ForRequest(request, config));
            }
            catch (Exception ex)
            {
                LogError($"Failed to enqueue event: {ex.Message}");
            }
        }

        /// <inheritdoc />
        public void ResumeTracking()
        {
            // Does not start the loops; the flag waits in the queue until the first SendEvent.
            channel.Writer.TryWrite(ChannelMessage.ForActivation(true));
        }

        /// <inheritdoc />
        public void PauseTracking()
        {
            channel.Writer.TryWrite(ChannelMessage.ForActivation(false));
        }

        /// <inheritdoc />
        public void Shutdown(int timeoutMs = 3000)
        {
            // Ignore repeated calls.
            if (shutdownCts.IsCancellationRequested)
                return;

            try
            {
                // Complete the channel so the consumer's read loop exits.
                channel.Writer.TryComplete();

                // Cancel any in-flight HTTP requests.
                shutdownCts.Cancel();

                // Wait for consumer to finish (with timeout).  Skipped when no event
                // has been sent yet, so a no-op shutdown never spins up the consumer.
                if (started && !sendingDone.Task.Wait(timeoutMs))
                {
                    LogError($"Consumer did not finish within {timeoutMs} ms. Some events may be lost.");
                }
            }
            catch (Exception ex)
            {
                LogError($"Error during shutdown: {ex.Message}");
            }
        }

        public void Dispose()
        {
            // Shutdown runs first so the loops have finished, or timed out, before the HTTP client
            // and the event store are disposed.
            Shutdown();
            DisposeConsumer();
            shutdownCts.Dispose();
            eventStore.Dispose();
        }

        // ──────────────────────────────────────────────
        //  Consumer
        // ──────────────────────────────────────────────

        private void EnsureStarted()
        {
            if (started)
                return;

            lock (startLock)
            {
                // Checked again under the lock so only one pair of loops is ever started.
                if (started)
                    return;
                started = true;
                stampingTask = Task.Run(() => StampingLoopAsync());
                Task.Run(() => SendingLoopAsync());
            }
        }

        /// <summary>
        /// Stamping stage of the channel pipeline. Reads producer messages, updates the
        /// session file, and stamps envelopes with the resolved session fields before
        /// handing them to the send stage. Emits a heartbeat every
        /// <see cref="HeartbeatInterval"/> while the app is active. Shuts down the
        /// session manager and completes the send channel on exit.
        /// </summary>
        private async Task StampingLoopAsync()
        {
            SessionFile sessionFile = null;
            SessionManager session = null;
            // Track activation state so the heartbeat only performs real work when the
            // app is foreground-active. Initialized to true because the stamping loop
            // begins while the app is still active (e.g. during module bootstrap) and
            // any heartbeat firing before the main thread's ActivityResumed message
            // is read correctly treats the app as active.
            bool wasActive = true;

            try
            {
                try
                {
                    sessionFile = new SessionFile(appDataFolder, logger, appDataFolderHash);
                    session = new SessionManager(sessionFile, timeProvider);
                }
                catch (Exception ex)
                {
                    LogError($"Failed to initialize session manager: {ex.Message}");
                    // Cancelling stops the sending loop and turns later SendEvent and Shutdown
                    // calls into no-ops; the finally still completes sendChannel.
                    shutdownCts?.Cancel();
                    return;
                }

                CancellationToken token = shutdownCts.Token;

                ChannelReader<ChannelMessage> reader = channel.Reader;

                // Single wait at any time: either a producer message arrives or the
                // heartbeat fires.
                // ValueTask from WaitToReadAsync cannot be awaited twice; cache its AsTask()
                // and carry it across heartbeat iterations.
                Task<bool> currentWait = reader.WaitToReadAsync(token).AsTask();

                // The heartbeat is modeled as a Task.Delay observed via WhenAny so the
                // loop's sole timing dependency is the injectable TimeProvider.
                Task currentHeartbeat = Task.Delay(HeartbeatInterval, timeProvider, token);

                while (true)
                {
                    Task completed = await Task.WhenAny(currentWait, currentHeartbeat).ConfigureAwait(false);
                    // Cancellation completes one or both tasks; throwing here before checking
                    // which one finished leaves the remaining messages to the drain in finally.
                    token.ThrowIfCancellationRequested();

                    if (ReferenceEquals(completed, currentHeartbeat))
                    {
                        // Recreate the delay on every tick.
                        HandleHeartbeat(session, wasActive);
                        // Incoming messages do not reset this delay, so the heartbeat keeps a
                        // fixed one-minute cadence however busy the queue is.
                        currentHeartbeat = Task.Delay(HeartbeatInterval, timeProvider, token);
                        continue;
                    }

                    // currentWait has already completed, so this does not block; false means the
                    // writer was completed and the queue is empty.
                    if (!await currentWait.ConfigureAwait(false))
                        break; // channel completed

                    // A true wait only promises at least one item, so everything already queued is
                    // read before the wait is armed again.
                    wasActive = DrainMessages(reader, session, wasActive);

                    currentWait = reader.WaitToReadAsync(token).AsTask();
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown was requested — exit gracefully.
            }
            catch (ChannelClosedException)
            {
                // Channel was completed during shutdown — exit gracefully.
            }
            catch (Exception ex)
            {
                LogError($"Stamping loop terminated unexpectedly: {ex.Message}");
            }
            finally
            {
                // Stamp and hand on the events still queued when shutdown was requested.
                if (session != null)
                    DrainMessages(channel.Reader, session, wasActive);

                // Flush session state to disk before shutting down.
                session?.Shutdown();
                // Session.Shutdown writes through sessionFile, so the file is disposed only after
                // it.
                sessionFile?.Dispose();

                // Complete the stamping channel so the sending stage's read loop exits.
                // The sending loop owns channel cleanup and sendingDone signaling.
                sendChannel.Writer.TryComplete();
            }
        }

        /// <summary>Writes a heartbeat stamp when the app is foreground-active.</summary>
        private void HandleHeartbeat(SessionManager session, bool wasActive)
        {
            if (wasActive)
            {
                // Heartbeat stamp only: refreshes the heartbeat timestamp.
                session.PersistSession();
            }
        }

        /// <summary>
        /// Processes all messages currently available in the channel: applies activation
        /// changes, stamps event requests with session data, and persists the session
        /// file for each message. Returns the updated activation flag.
        /// </summary>
        private bool DrainMessages(ChannelReader<ChannelMessage> reader, SessionManager session, bool wasActive)
        {
            while (reader.TryRead(out ChannelMessage message))
            {
                // A repeated flag with the same value is ignored, so it neither restarts the
                // stopwatch nor re-reads the session file.
                if (message.IsActive.HasValue && message.IsActive.Value != wasActive)
                {
                    wasActive = message.IsActive.Value;
                    if (wasActive)
                        session.ResumeTracking();
                    else
                        session.PauseTracking();
                }

                if (message.Request != null)
                {
                    // Stamp the envelope with session data before forwarding to the send stage.
                    (long sessionId, long engagementTimeMsec) = session.GetSessionInfo();
                    sendChannel.Writer.TryWrite(
                        new Envelope(message.Config, message.Request).WithStampedEvents(sessionId, engagementTimeMsec));
                }
                // Activation messages (Request == null) stamp the session without forwarding
                // a bare GA4 event.
                session.PersistSession();
            }

            return wasActive;
        }

        /// <summary>
        /// Sending stage of the channel pipeline: enqueues envelopes from
        /// events persisted by a previous run, then transmits events from the stamped
        /// channel. Does not manage the session manager or stamping channel — the
        /// stamping loop owns both.
        /// </summary>
        private async Task SendingLoopAsync()
        {
            try
            {
                InitializeConsumer();

                // Load any persisted events from disk on first start (they may have not been sent
                // due to device being offline or some other reason) — enqueue them ahead of
                // the freshly stamped events.
                EnqueuePersistedEvents();

                CancellationToken token = shutdownCts.Token;
                ChannelReader<Envelope> reader = sendChannel.Reader;

                // Read from the stamped channel until the stamping loop completes it.
                while (true)
                {
                    // Returns false only after the stamping loop has completed sendChannel and it
                    // has been emptied.
                    if (!await reader.WaitToReadAsync(token).ConfigureAwait(false))
                        break; // channel completed

                    // Drain all available messages starting with the one that certainly is readable.
                    while (reader.TryRead(out Envelope message))
                    {
                        if (await TrySendAsync(message, token).ConfigureAwait(false))
                            continue;

                        if (networkMonitor != null)
                            LogInfo($"Network connectivity: {networkMonitor.ConnectivityLevel}");

                        // Send failed — persist to disk before waiting so the event
                        // survives a crash or force‑stop during the wait window.
                        eventStore.Append(message);

                        // Back off, retry on timeout cancellation or network-restore event,
                        // then process any events that arrived meanwhile.
                        await RetryPersistedEventsAsync(token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown was requested — exit gracefully.
            }
            catch (ChannelClosedException)
            {
                // Channel was completed during shutdown — exit gracefully.
            }
            catch (Exception ex)
            {
                LogError($"Sending loop terminated unexpectedly: {ex.Message}");
            }
            finally
            {
                // Wait for the stamping stage to hand on its remaining events.
                await stampingTask.ConfigureAwait(false);

                // Dump any events still in the channel (including those sent
                // while the cancellation was still pending) to the event file.
                DrainToFile();

                // Signal that the work is done.
                sendingDone.TrySetResult();
            }
        }

        /// <summary>
        /// Post-failure backoff: waits for the retry interval, a network-
        /// restore event, or shutdown cancellation — whichever comes first — and
        /// re-enqueues persisted events once GA4 is reachable.
        /// </summary>
        private async Task RetryPersistedEventsAsync(CancellationToken token)
        {
            // Repeats until the event file is gone, GA4 answers, or shutdown cancels the token.
            while (!token.IsCancellationRequested)
            {
                if (networkMonitor != null)
                    await WaitForTimeoutOrNetworkChangeAsync(token).ConfigureAwait(false);
                else
                    await Task.Delay(RetryInterval, timeProvider, token).ConfigureAwait(false);

                // If the file no longer exists, there is nothing to reload; sending simply resumes
                // from the queue.
                if (!File.Exists(eventStore.FilePath))
                    break;

                // Any HTTP response, including an error status, counts as reachable.
                if (await IsGA4ReachableAsync(token).ConfigureAwait(false))
                {
                    EnqueuePersistedEvents();
                    break;
                }
            }
        }

        /// <summary>
        /// Suspends until <see cref="RetryInterval"/> elapses, the network becomes
        /// reachable via <see cref="INetworkMonitor.NetworkStatusChanged"/>, OR
        /// <paramref name="token"/> is cancelled (shutdown). This means the
        /// background send loop is NEVER given more than one retry-interval
        /// (60 s) to notice that it was asked to stop, even if the network is
        /// permanently unreachable and the monitor never fires.
        ///
        /// Three cases:
        ///   1. Normal retry timer (60 s)          → returns, outer loop re-checks GA4.
        ///   2. Network restore event arrives      → returns, outer loop re-checks GA4.
        ///   3. <paramref name="token"/> cancelled  → throws <see cref="OperationCanceledException"/>,
        ///      exits the retry loop immediately — no need to drain remaining 60 s.
        /// </summary>
        private async Task WaitForTimeoutOrNetworkChangeAsync(CancellationToken token)
        {
            // Completion may come from the monitor's event thread or from the cancellation
            // callback; asynchronous continuations keep the awaiting code off those threads.
            var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            EventHandler<EventArgs> handler = (sender, args) =>
            {
                // A local network without internet also ends the wait early; the GA4 probe
                // afterwards decides whether sending resumes.
                if (networkMonitor.ConnectivityLevel == NetworkConnectivityLevel.InternetReachable
                    || networkMonitor.ConnectivityLevel == NetworkConnectivityLevel.ConnectedToNetwork)
                {
                    // Network came back — release the wait early
                    // so events are sent as soon as possible.
                    signal.TrySetResult();
                }
            };

            // Removed in finally so handlers do not pile up across retries.
            networkMonitor.NetworkStatusChanged += handler;
            try
            {
                // Register BEFORE falling into timeout or event; if shutdown
                // fires during the wait we throw immediately instead of
                // continuing to loop until the retry timer expires.
                using var cancellationRegistration = token.Register(() => signal.TrySetCanceled(token));

                // WhenAny does not throw when its tasks are cancelled; the next line turns a
                // shutdown into OperationCanceledException.
                await Task.WhenAny(Task.Delay(RetryInterval, timeProvider, token), signal.Task)
                    .ConfigureAwait(false);

                token.ThrowIfCancellationRequested();
            }
            finally
            {
                networkMonitor.NetworkStatusChanged -= handler;
            }
        }

        /// <summary>Reads persisted envelopes from disk and writes them to the send channel.</summary>
        private void EnqueuePersistedEvents()
        {
            List<Envelope> persisted = eventStore.LoadAndDelete();

            if (persisted == null)
                return;

            int dropped = 0;
            foreach (Envelope envelope in persisted)
            {
                // Drop envelopes that fall outside GA4's 72-hour intake window without
                // putting them on the live queue — avoids sending events GA4 will
                // silently discard while better events sit in the queue behind them.
                if (IsStale(envelope))
                {
                    dropped++;
                    continue;
                }

                // A send channel already completed by shutdown takes no more events: keep the event on disk.
                if (!sendChannel.Writer.TryWrite(envelope))
                    eventStore.Append(envelope);
            }

            LogInfo($"Loaded {persisted.Count - dropped} persisted event(s) from previous session.");

            if (dropped > 0)
                LogInfo($"Discarded {dropped} stale event(s) older than 72 hours.");
        }

        /// <summary>Returns true if any of the envelope's events is older than GA4's 72-hour intake window.</summary>
        private bool IsStale(Envelope envelope)
        {
            // Cutoff in Unix microseconds, computed from the injected clock.
            long cutoff = (timeProvider.GetUtcNow().ToUnixTimeMilliseconds() * 1000L) - MaxEventAgeMicros;

            foreach (var evt in envelope.Request.Events)
            {
                // A timestamp of zero or less counts as unset and never makes an envelope stale.
                // One stale event drops the whole envelope.
                if (evt.TimestampMicros > 0 && evt.TimestampMicros < cutoff)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true if GA4 is reachable, false on any network failure.
        /// </summary>
        private async Task<bool> IsGA4ReachableAsync(CancellationToken token)
        {
            try
            {
                // A HEAD request to the host root; only whether a response arrives matters, and
                // its body is never read.
                using var request = new HttpRequestMessage(HttpMethod.Head, CollectUrlBuilder.GA4Host);
                using var response = await httpClient.SendAsync(request, token).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Synchronously reads all remaining messages from the stamped channel and writes them
        /// to the disk file. Called once during shutdown.
        /// </summary>
        private void DrainToFile()
        {
            var remaining = new List<Envelope>();

            ChannelReader<Envelope> reader = sendChannel.Reader;
            while (reader.TryRead(out Envelope message))
            {
                remaining.Add(message);
            }

            if (remaining.Count > 0)
            {
                eventStore.Append(remaining);
                LogInfo($"Persisted {remaining.Count} unsent event(s) to disk during shutdown.");
            }
        }

        /// <summary>
        /// Attempts to send an envelope over HTTP, catching transport and validation errors in one place.
        /// Returns <c>true</c> on success, <c>false</c> on any failure.
        /// </summary>
        private async Task<bool> TrySendAsync(Envelope envelope, CancellationToken token)
        {
            // Used only for log messages.
            string eventName = envelope.Request.Events.Count > 0
                ? envelope.Request.Events[0].Name
                : "unknown";

            try
            {
                await SendAsync(envelope, eventName, token).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Shutdown was requested — let the caller decide to persist if needed.
                return false;
            }
            catch (HttpRequestException)
            {
                // Transport failure (DNS, connection refused, timeout, non-2xx status).
                // Caller persists to disk.
                return false;
            }
            catch (Exception ex)
            {
                // JSON serialization failure and other unexpected errors.
                LogError($"Failed to send event '{eventName}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Serializes an <see cref="Envelope"/> to JSON and POSTs it to the GA4 Measurement Protocol.
        /// </summary>
        private async Task SendAsync(Envelope envelope, string eventName, CancellationToken token)
        {
            // Only the request becomes the body; the measurement id, API secret and debug flag
            // travel in the URL.
            byte[] utf8Json = JsonSerializer.SerializeToUtf8Bytes(
                envelope.Request, AnalyticsJsonContext.Default.EventRequest);

            // Only the sending loop calls this, so the builder is never used from two threads at
            // once.
            string collectUrl = collectUrlBuilder.GetUrl(
                envelope.MeasurementId, envelope.ApiSecret, envelope.Debug);

            using var content = new ByteArrayContent(utf8Json);
            content.Headers.ContentType = JsonContentType;

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, collectUrl);
            httpRequest.Content = content;

            using HttpResponseMessage response =
                await httpClient.SendAsync(httpRequest, token).ConfigureAwait(false);

            // Any status other than 200 or 204, including other 2xx codes, counts as a failure,
            // and the envelope is persisted.
            if (response.StatusCode != System.Net.HttpStatusCode.OK
                && response.StatusCode != System.Net.HttpStatusCode.NoContent)
            {
                throw new HttpRequestException(
                    $"GA4 returned HTTP {(int)response.StatusCode} ({response.StatusCode}) for event '{eventName}'.");
            }

            if (envelope.Debug)
            {
                // Validation messages are only logged; a successful status is still a completed
                // send and is not retried.
                await ProcessDebugResponseAsync(response, eventName, token).ConfigureAwait(false);
            }

            LogInfo($"Sent event '{eventName}' for client '{envelope.Request.ClientId}'.");
        }

        /// <summary>
        /// Parses the GA4 debug response and logs any validation errors or warnings.
        /// Called only when <see cref="Envelope.Debug"/> is <c>true</c> because the
        /// debug endpoint returns a JSON body with validation feedback, unlike the
        /// production endpoint which returns an empty body.
        /// </summary>
        private async Task ProcessDebugResponseAsync(
            HttpResponseMessage response, string eventName, CancellationToken token)
        {
            using Stream responseStream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            DebugResponse debugResponse = await JsonSerializer
                .DeserializeAsync(responseStream, AnalyticsJsonContext.Default.DebugResponse, token)
                .ConfigureAwait(false);

            if (debugResponse?.ValidationMessages == null)
                return;

            foreach (ValidationMessage msg in debugResponse.ValidationMessages)
            {
                LogError(
                    $"Validation error for '{eventName}': [{msg.ValidationCode}] {msg.Description} (field: {msg.FieldPath})");
            }
        }

        // ──────────────────────────────────────────────
        //  Logging helpers
        // ──────────────────────────────────────────────

        private void LogError(string message)
        {
            logger.LogError($"[{Tag}] {message}");
        }

        private void LogInfo(string message)
        {
            logger.LogInfo($"[{Tag}] {message}");
        }

        internal static uint Fnv1aHash(string text)
        {
            // 32-bit FNV-1a offset basis; 16777619 is the FNV prime. Multiplication wraps modulo
            // 2^32 in the default unchecked context.
            uint hash = 2166136261;
            foreach (char c in text)
            {
                // Each UTF-16 char is XORed in whole, so only ASCII text hashes the same as
                // byte-wise FNV-1a.
                hash ^= c;
                hash *= 16777619;
            }
            return hash;
        }
    }
}
