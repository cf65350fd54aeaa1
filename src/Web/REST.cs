/*
 * Sends JSON POST requests to the Graph API base URL, with the access token in the query string,
 * and reports the outcome through success and failure callbacks instead of throwing. PostRequest
 * starts the asynchronous PostAsync on a single shared instance. Each attempt builds a fresh
 * HttpClient over a shared handler that is swapped every two minutes, and a non-success status is
 * turned into an HttpRequestException so it counts as a failure. WebSettings holds the content
 * type and the endpoint paths that are joined onto the base URL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OculusStudios.MetaNetworking.Utils;
using ALVALIX.Analytics;

namespace ALVALIX.Web
{
    public class REST
    {
        private const int EXPIRE_SECONDS = 120;
        /// <summary>
        /// Shared by all clients; GetHandler replaces it once it is older than EXPIRE_SECONDS.
        /// </summary>
        private HttpClientHandler handler = new HttpClientHandler();

        /// <summary>
        /// Built once, from AnalyticsManager.Instance's URL, on the first BuildUri call.
        /// </summary>
        private static UriBuilder oculusUriBuilder;
        
        private readonly Stopwatch _timer = Stopwatch.StartNew();
        private readonly object _lock = new object();
        
        private static readonly REST _singleton = new REST();

        private REST()
        {
        }

        /// <summary>
        /// The caller cannot await this async void method, so results arrive only through onSucceed
        /// or onFail; PostAsync catches every exception itself.
        /// </summary>
        public static async void PostRequest(string path, string authToken, string json, LoggerAnalyticsBatch batchToSend, Action<string, LoggerAnalyticsBatch> onSucceed, Action<Exception, FailedPostRequest> onFail, int attempts = 1, Dictionary<string, string> queryParams = null, IMetaApiUserAgentProvider metaApiUserAgentProvider = null)
        {
            var cancel = new CancellationTokenSource();
            await _singleton.PostAsync(path, authToken, json, batchToSend, onSucceed, onFail, cancel.Token, attempts, queryParams, metaApiUserAgentProvider);
        }

        private HttpClient CreateClient(IMetaApiUserAgentProvider metaApiUserAgentProvider)
        {
            // Passing false keeps the shared handler alive when the using block disposes this
            // client.
            var client = new HttpClient(GetHandler(), false);
            metaApiUserAgentProvider?.SetHeader(client.DefaultRequestHeaders);
            return client;
        }

        private HttpClientHandler GetHandler()
        {
            lock (_lock)
            {
                // With EXPIRE_SECONDS at 120, a call 121 seconds after the last swap creates a new
                // handler, while calls within the window share one. The lock keeps concurrent
                // posts from swapping it twice.
                if (_timer.Elapsed.TotalSeconds > EXPIRE_SECONDS)
                {
                    handler = new HttpClientHandler();
                    _timer.Restart();
                }

                return handler;
            }
        }

        private async Task<string> PostAsync(string path, string auth, string json, LoggerAnalyticsBatch batchToSend, Action<string, LoggerAnalyticsBatch> onSucceed, Action<Exception, FailedPostRequest> onFail, CancellationToken cancel, int attempts, Dictionary<string, string> queryParams, IMetaApiUserAgentProvider metaApiUserAgentProvider)
        {
            string response = string.Empty;
            try
            {
                // The attempt count and the token go to AsyncRetry, and the type argument names
                // HttpRequestException, the exception thrown below for a bad status.
                await AsyncRetry.RetryOn<HttpRequestException>(attempts, async (cancelToken) =>
                {
                    using (var client = CreateClient(metaApiUserAgentProvider))
                    {
                        var httpContent = new StringContent(json, Encoding.UTF8, WebSettings.ContentType);
                        var uri = await BuildUri(path, auth, queryParams);
                        var httpResponse = await client.PostAsync(uri, httpContent, cancelToken);
                        var messageResponse = await httpResponse.Content.ReadAsStringAsync();

                        // A response with a failing status is still a failure even if it has a
                        // readable body. Throwing here routes it to the catch below and on to
                        // onFail.
                        if (!httpResponse.IsSuccessStatusCode)
                        {
                            throw new HttpRequestException($"REST API Unreachable: [{uri.AbsolutePath}] " +
                                                           $"{messageResponse}");
                        }

                        response = messageResponse;
                    }
                }, cancel);

            }
            catch (Exception e)
            {
                // Json keeps the original request body so a caller can rebuild the request;
                // AnalyticsManager re-queues failed ID requests from it. AttemptsMade reports the
                // configured attempt count.
                var failedRequest = new FailedPostRequest
                {
                    Path = path,
                    Json = json,
                    ErrorMessage = e.Message,
                    AttemptsMade = attempts,
                    Batch = batchToSend
                };

                onFail?.Invoke(e, failedRequest);
                return response;
            }

            // Reached only when no exception got to the catch; batchToSend is null for ID
            // requests.
            onSucceed?.Invoke(response, batchToSend);

            return response;
        }

        private async Task<Uri> BuildUri(string path, string auth, Dictionary<string, string> query)
        {
            if (oculusUriBuilder == null)
                oculusUriBuilder = new UriBuilder(AnalyticsManager.Instance.GetGraphAPIUrl());

            // With token T and a query of {a: 1}, this builds access_token=T&a=1. BuildQueryString
            // is told the token already comes first, so it prefixes an ampersand.
            var q = $"access_token={auth}{await BuildQueryString(query, false)}";
            // The static builder keeps only the base URL; each call sets its path and query on its
            // own copy, so concurrent posts keep their own path and token.
            var uriBuilder = new UriBuilder(oculusUriBuilder.Uri) { Path = path, Query = q };

            return uriBuilder.Uri;
        }

        public static async Task<string> BuildQueryString(Dictionary<string, string> query, bool isFirstParameter)
        {
            var queryString = "";

            if (query != null && query.Count > 0)
            {
                // FormUrlEncodedContent percent-encodes keys and values; a null or empty query
                // yields an empty string.
                var queryNotRelativeUri = new FormUrlEncodedContent(query);
                queryString += (isFirstParameter ? "" : "&") + await queryNotRelativeUri.ReadAsStringAsync();
            }

            return queryString;
        }
    }
    
    public static class WebSettings
    {
        public static string ContentType = "application/json";

        /// <summary>
        /// Endpoint paths that BuildUri sets as the Path on its copy of the base URL.
        /// </summary>
        public static string AnalyticsLoggingEndpoint = "first_party_x_platform_analytic_events";
        public static string IDRetrievalEndpointString = "first_party_game_x_platform_user_get_rid";
        
        public static string ALVALIXAnalyticsMigrationFunctionalLoggerName = "OCOSCEAnalyticsMigrationExampleFunctionalLogger";
    }
}
