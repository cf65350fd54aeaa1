using System;
using System.Collections.Generic;
using ALVALIX.Networking;

namespace ALVALIX.Analytics
{
    /// <summary>
    /// logs holds the converted form for the request body. The source events in _eventsToSend are
    /// marked NonSerialized.
    /// </summary>
    [System.Serializable]
    public class LoggerAnalyticsBatch : IPureCSharpPoolElement
    {
        /// <summary>
        /// Filled only by ConvertEvents. It goes stale when events are added after that.
        /// </summary>
        public List<LoggerAnalyticsEvent> logs = new List<LoggerAnalyticsEvent>();

        //How many times we retry a failed batch
        public const int FAILED_BATCH_RETRIES = 3;
        [NonSerialized] private List<BaseAnalyticsEvent> _eventsToSend = new List<BaseAnalyticsEvent>();
        private int _failedAttempts = 0;
        /// <summary>
        /// Counts unconverted events, not logs, so a batch counts as non-empty before ConvertEvents
        /// has run.
        /// </summary>
        public int Count { get { return _eventsToSend.Count; } }
        public int FailedAttempts { get { return _failedAttempts; } }

        #region Pool Handling
        //PureCSharpPoolElement getter/setter
        public bool CreatedByPool { get; set; }

        //PureCSharpPoolElement handling for returning to the pool
        public void ReturnedToPool()
        {
            // Every held event is returned to its own pool, so events must not be used after the
            // batch goes back. The failure count resets so a reused batch starts as new.
            logs.Clear();
            for (int i = 0; i < _eventsToSend.Count; ++i)
            {
                _eventsToSend[i].ReturnEventToPool();
            }
            _eventsToSend.Clear();
            _failedAttempts = 0;
        }
        #endregion

        //Public function used to convert our events to the proper backend format
        public void ConvertEvents()
        {
            // Rebuilt from scratch on each call, so converting twice does not duplicate entries.
            logs.Clear();
            for (int i = 0; i < _eventsToSend.Count; ++i)
            {
                logs.Add(_eventsToSend[i].ConvertToLoggerEvent());
            }
        }

        //Public function used to add a new event to the batch
        public void AddEvent(BaseAnalyticsEvent eventToSend)
        {
            _eventsToSend.Add(eventToSend);
        }

        //Public function used to pull in another batch and append it
        public void ApplyOtherBatch(LoggerAnalyticsBatch otherBatch)
        {
            // Example: merging a batch with 2 failures into one with 0 leaves 2.
            _failedAttempts = Math.Max(_failedAttempts, otherBatch._failedAttempts); //Use our highest attempted batch to keep spam to a mininum and prevent infinite loops
            _eventsToSend.AddRange(otherBatch._eventsToSend);
            // Cleared before the return so that the other batch's ReturnedToPool does not return
            // the moved events to their pool.
            otherBatch._eventsToSend.Clear();

            //Return the other batch to our pool
            PureCSharpPool<LoggerAnalyticsBatch>.Return(otherBatch);
        }

        //Used on a batch failure
        public void OnBatchFailed()
        {
            // This only counts. AnalyticsManager compares it with FAILED_BATCH_RETRIES.
            _failedAttempts++;
        }
    }
}
