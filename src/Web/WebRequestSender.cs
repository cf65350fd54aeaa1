using System;
using System.Collections.Generic;

namespace ALVALIX.Web
{
    #region Request Interface
    //Simple interface for an object that will handle our web requests
    public interface IRequestSender
    {
        //Send a batch request to our internal ODS endpoint
        void SendBatchRequest(string oculusGraphURL, string endpoint, ALVALIX.Analytics.LoggerAnalyticsBatch batch, Action<string, ALVALIX.Analytics.LoggerAnalyticsBatch> onSucceed, Action<Exception, FailedPostRequest> onFail);

        //Send a call to get our ID from ODS
        void SendIdRequest(string oculusGraphURL, string endpoint, ALVALIX.Analytics.GetIdParams idRequest,
            Action<string, ALVALIX.Analytics.LoggerAnalyticsBatch> onSucceed, Action<Exception, FailedPostRequest> onFail);
    }

    //Struct for our failed POST calls
    public struct FailedPostRequest
    {
        /// <summary>
        /// onFail receives this together with the exception, so the handler can reach the path, the
        /// body and the batch that was posted.
        /// </summary>
        public string Path;
        public string Json;
        public string ErrorMessage;
        /// <summary>
        /// Kept separately from LoggerAnalyticsBatch.FailedAttempts. Nothing here ties the two
        /// counts together.
        /// </summary>
        public int AttemptsMade;
        public ALVALIX.Analytics.LoggerAnalyticsBatch Batch;
    }

    //Struct for our failed GET calls
    public struct FailedGetRequest
    {
        /// <summary>
        /// Holds no body or batch, only the path, the query pairs and the attempt count.
        /// </summary>
        public string Path;
        public Dictionary<string, string> Query;
        public int AttemptsMade;
    }
    #endregion
}
