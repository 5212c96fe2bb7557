/*
 * Sends one GA4 event request and blocks the caller until it is answered or a timeout passes. The
 * collect URL is built under a lock, the request is serialized to UTF-8 JSON, and the POST runs on
 * the thread pool while the calling thread waits on it. On timeout the send is cancelled and a
 * TimeoutException is thrown. A response other than 200 or 204 reaches the caller as an
 * HttpRequestException.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.GA4Analytics
{
    /// <summary>
    /// Blocking sender that posts a single event request and waits for the answer up to a timeout.
    /// </summary>
    public sealed class BlockingEventSender : IBlockingEventSender
    {
        private static readonly System.Net.Http.Headers.MediaTypeHeaderValue JsonContentType =
            new("application/json") { CharSet = "utf-8" };

        private readonly CollectUrlBuilder collectUrlBuilder = new();
        /// <summary>
        /// CollectUrlBuilder does no locking of its own, so concurrent Send calls share its cache
        /// only through this lock.
        /// </summary>
        private readonly object collectUrlBuilderLock = new();
        private readonly HttpClient httpClient;

        public BlockingEventSender() : this(new HttpClientHandler())
        {
        }

        internal BlockingEventSender(HttpMessageHandler httpHandler)
        {
            httpClient = new HttpClient(httpHandler ?? throw new ArgumentNullException(nameof(httpHandler)));
        }

        public void Send(EventRequest request, TransportConfig config, TimeSpan timeout)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(config);

            string collectUrl;
            lock (collectUrlBuilderLock)
            {
                collectUrl = collectUrlBuilder.GetUrl(
                    config.MeasurementId, config.ApiSecret, config.Debug);
            }

            byte[] utf8Json = JsonSerializer.SerializeToUtf8Bytes(
                request, AnalyticsJsonContext.Default.EventRequest);

            var cancellation = new CancellationTokenSource();
            Task sendTask = Task.Run(() => SendAsync(collectUrl, utf8Json, cancellation.Token));

            bool completed;
            try
            {
                // Wait throws AggregateException when the send faults, so a failed send still
                // counts as finished here.
                completed = sendTask.Wait(timeout);
            }
            catch (AggregateException)
            {
                completed = true;
            }

            if (!completed)
            {
                cancellation.Cancel();
                // The continuation reads task.Exception so a late failure is observed. It disposes
                // the token source only after the abandoned send ends, so SendAsync never holds a
                // disposed token.
                sendTask.ContinueWith(
                    task =>
                    {
                        _ = task.Exception;
                        cancellation.Dispose();
                    },
                    TaskScheduler.Default);

                throw new TimeoutException(
                    $"GA4 did not answer within {timeout.TotalMilliseconds} ms.");
            }

            cancellation.Dispose();
            // GetResult rethrows the unwrapped exception, such as HttpRequestException, instead of
            // an AggregateException.
            sendTask.GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }

        private async Task SendAsync(string collectUrl, byte[] utf8Json, CancellationToken cancellationToken)
        {
            using var content = new ByteArrayContent(utf8Json);
            content.Headers.ContentType = JsonContentType;

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, collectUrl);
            httpRequest.Content = content;

            using HttpResponseMessage response =
                await httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

            // Only 200 and 204 count as success. Any other status, such as 400, throws.
            if (response.StatusCode != System.Net.HttpStatusCode.OK
                && response.StatusCode != System.Net.HttpStatusCode.NoContent)
            {
                throw new HttpRequestException(
                    $"GA4 returned HTTP {(int)response.StatusCode} ({response.StatusCode}).");
            }
        }
    }
}
