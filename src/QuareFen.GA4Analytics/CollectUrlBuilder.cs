using System.Collections.Generic;

namespace QuareFen.GA4Analytics
{
    /// <summary>
    /// Builds and memoizes the GA4 Measurement Protocol collect URL for each
    /// measurement id, API secret, and debug flag combination, avoiding per-send
    /// string allocations.
    ///
    /// Not thread-safe: the caller is responsible for synchronization when sharing
    /// an instance across threads.
    /// </summary>
    internal sealed class CollectUrlBuilder
    {
        // The GA4_HOST environment variable points the library at another server, such as a local stand-in.
        internal static readonly string GA4Host =
            Environment.GetEnvironmentVariable("GA4_HOST") ?? "https://www.google-analytics.com";

        /// <summary>
        /// Never evicted; one entry per distinct combination seen.
        /// </summary>
        private readonly List<(string measurementId, string apiSecret, bool debug, string url)> cache = new();

        /// <summary>
        /// Returns the cached or freshly built collect URL for the given combination.
        /// Linear search over the cached entries, which are expected to be few.
        /// </summary>
        public string GetUrl(string measurementId, string apiSecret, bool debug)
        {
            for (int i = 0; i < cache.Count; i++)
            {
                var entry = cache[i];
                if (entry.measurementId == measurementId
                    && entry.apiSecret == apiSecret
                    && entry.debug == debug)
                {
                    return entry.url;
                }
            }

            string path = debug ? "/debug/mp/collect" : "/mp/collect";
            // Values are inserted unescaped, e.g. debug true gives
            // {host}/debug/mp/collect?measurement_id=…&api_secret=….
            string url = $"{GA4Host}{path}?measurement_id={measurementId}&api_secret={apiSecret}";
            cache.Add((measurementId, apiSecret, debug, url));
            return url;
        }
    }
}
