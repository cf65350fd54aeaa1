/*
 * Default IRequestSender, used by AnalyticsManager when none is given. It serializes the payload
 * and posts it through REST with the manager's current auth token and user agent provider, making
 * one attempt per call.
 */
using UnityEngine;
using ALVALIX.Analytics;

namespace ALVALIX.Web
{
    public class DefaultRequestSender : IRequestSender
    {
        private readonly AnalyticsManager _instance;

        public DefaultRequestSender(AnalyticsManager instance)
        {
            _instance = instance;
        }

        public void SendBatchRequest(string oculusGraphURL, string endpoint, LoggerAnalyticsBatch batch, System.Action<string, LoggerAnalyticsBatch> onSucceed, System.Action<System.Exception, FailedPostRequest> onFail)
        {
            var analyticsAsJson = Newtonsoft.Json.JsonConvert.SerializeObject(batch);

            // The batch travels with the request so both callbacks receive it for pooling or
            // requeueing.
            REST.PostRequest(WebSettings.AnalyticsLoggingEndpoint, _instance.OculusAuthToken, analyticsAsJson, batch, onSucceed, onFail, 1, null, _instance.metaApiUserAgentProvider);
        }

        public void SendIdRequest(string oculusGraphURL, string endpoint, GetIdParams idRequest,
            System.Action<string, LoggerAnalyticsBatch> onSucceed, System.Action<System.Exception, FailedPostRequest> onFail)
        {
            // JsonUtility here matches OnAnalyticsIdRetrieveFailed, which rebuilds GetIdParams
            // from the failed request's Json with JsonUtility.
            var requestAsJson = JsonUtility.ToJson(idRequest);
                
            REST.PostRequest(WebSettings.IDRetrievalEndpointString, _instance.OculusAuthToken, requestAsJson, null, onSucceed, onFail, 1, null, _instance.metaApiUserAgentProvider);
        }
    }
}
