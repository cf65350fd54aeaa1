using System.Collections.Generic;
using ALVALIX.Networking;
using ALVALIX.Web;
using System;
using Newtonsoft.Json;
using OculusStudios.MetaNetworking.Utils;
using ALVALIX.Utility;
using UnityEngine;

namespace ALVALIX.Analytics
{
    public class AnalyticsManager : MonoBehaviour
    {
        public static AnalyticsManager Instance;

        public string PlatformRID => _platformRID;
        public string GameSpecificRID => _gameSpecificRID;
        public string GameSpecificUserID => _gameSpecificUserID;
        public string PlatformUserID => _platformUserID;
        public string OculusAuthToken => _oculusAuthToken;
        public IMetaApiUserAgentProvider metaApiUserAgentProvider => _metaApiUserAgentProvider;
        public string BuildID => _buildIdentifier;
        public string Environment => _environment;
        
        /// <summary>
        /// Events that need an ID are dropped once more than this many are unsent; events that need
        /// no ID still queue.
        /// </summary>
        private const int MAX_QUEUE_SIZE = 30;
        /// <summary>
        /// Delay after a failed ID request before the queued request is tried again.
        /// </summary>
        private const int FAILED_RID_RETRIEVE_RETRY_SECONDS = 3;
        public const string GraphAPIProdUrl = "https://graph.oculus.com";
        private string _graphApiBaseUrl = GraphAPIProdUrl; // Runtime client (REST.cs) and unity logging handler need this.

        #region Configuration Parameters
        
        private AnalyticsSystemModeEnum _activeModeAfterAuth;
        private AnalyticsSystemModeEnum _activeMode = AnalyticsSystemModeEnum.UNINITIALIZED;
        
        private string _oculusAuthToken;
        private string _platformUserID;
        private string _gameSpecificUserID;
        private string _gameSpecificRID;
        private string _platformRID;
        private string _environment;
        private string _buildIdentifier;
        private string _sessionId;
        private string _defaultLogger;
        
        /// <summary>
        /// Used both as the gap between building batches and as the minimum gap between sends.
        /// </summary>
        private int _secondsBetweenSends = 2;
        private long _timeOfNextBatchCheck;
        
        private readonly System.Diagnostics.Stopwatch _sessionStopwatch = new System.Diagnostics.Stopwatch();
        private uint _sessionOrder;
        
        private long _nextIdRetrievalTimestamp;
        private bool _idRetrievalActive;
        
        private IRequestSender _requestSender;
        private IMetaApiUserAgentProvider _metaApiUserAgentProvider;

        #endregion

        #region Batching
        
        private readonly List<BaseAnalyticsEvent> _unsentEvents = new List<BaseAnalyticsEvent>();
        
        private Queue<GetIdParams> _queuedIdRequests = new Queue<GetIdParams>();
        private AnalyticsBatchingThread _analyticsBatchingThread;

        #endregion

        #region Public Methods
        
        /// <summary>
        /// The most recently constructed manager becomes Instance; REST uses it to read the graph
        /// API URL.
        /// </summary>
        public AnalyticsManager() => Instance = this;

        /// <summary>
        /// Helps publicize the graph api url comment in the _graphApiBaseUrl field without forcing the public API methods to include the url string in the method call
        /// The graph api url is temporary and public so we can point to prod or sandbox. Eventually it should probably be default to GraphAPIProdUrl (once engineering supports it in prod)
        /// </summary>
        /// <returns>_graphApiBaseUrl</returns>
        public string GetGraphAPIUrl() => _graphApiBaseUrl;

        public void SetGraphApiBaseUrl(string graphApiBaseUrl)
        {
            if (!string.IsNullOrEmpty(graphApiBaseUrl))
            {
                _graphApiBaseUrl = graphApiBaseUrl;
            }
        }

        public void SetMetaApiUserAgentProvider(IMetaApiUserAgentProvider metaApiUserAgentProvider)
        {
            _metaApiUserAgentProvider = metaApiUserAgentProvider;
        }

        /// <summary>
        /// Initializes the Analytics System so it can start accepting events to be sent to the platform.
        /// </summary>
        /// <param name="oculusAuthToken">OCULUS_PLATFORM_ACCESS_TOKEN of a valid app-on-platform of the same platform build. This is used to make requests of graph.oculus.com. If an empty string is passed in, the system will initialize itself, but will not send events until the auth token is provided through SetOculusAuthToken</param>
        /// <param name="defaultLogger">The logger used when the event doesnt provide one.</param>
        /// <param name="secondsBetweenSends">How many seconds between each attempted send to the platform.</param>
        /// <param name="startingMode">What the system starting active mode will be. Useful for QA tools and offline testing/prod.</param>
        /// <param name="requestSender">How the analytics system should send analytics requests. Networking companion package is maybe a good option for this. </param>
        /// <param name="environment">Which environment we are capturing metrics for, useful for validating non EOL metrics locally. Should always be set to live for a live game, or when in editor 'dev'.</param>
        /// <param name="buildIdentifier">The identifier for which specific build the metrics capturing session is being ran with. Default value of 'editor' makes it obvious in reporting that the build identifier was left as default!</param>
        public void InitializeAnalytics(string oculusAuthToken, string defaultLogger, int secondsBetweenSends = 2, AnalyticsSystemModeEnum startingMode = AnalyticsSystemModeEnum.ACTIVE, IRequestSender requestSender = null, string environment = "dev", string buildIdentifier = "editor")
        {
            // A second call is refused until Shutdown returns the mode to UNINITIALIZED.
            if (GetActiveMode() != AnalyticsSystemModeEnum.UNINITIALIZED)
            {
                Debug.LogError("Analytics system is already initialized. Cant do this unless it is shutdown first.");
                return;
            }
            
            _requestSender = requestSender ?? new DefaultRequestSender(this);
            
            // See API comment; but if empty nothing will happen until SetOculusAuthToken is called to do so.
            _oculusAuthToken = oculusAuthToken;
            _defaultLogger = defaultLogger;
            _environment = environment;
            _buildIdentifier = buildIdentifier;

            CreateNewSessionId();
            
            // With no token the chosen mode is held back and applied by SetOculusAuthToken, and no
            // ID request is queued yet.
            _activeModeAfterAuth = startingMode;
            if (string.IsNullOrEmpty(oculusAuthToken))
            {
                Debug.LogWarning("Oculus auth token is missing. System mode will be paused until it is set.");
                _activeMode = AnalyticsSystemModeEnum.PAUSED;
            }
            else
            {
                _activeMode = startingMode;
                
                QueueIdRequest(false);
            }
            
            _secondsBetweenSends = secondsBetweenSends;
            // The batching thread is created in both the paused and active paths, so later code
            // can assume it exists until Shutdown.
            _analyticsBatchingThread = new AnalyticsBatchingThread(this);
        }

        /// <summary>
        /// Some engines and tools need to register for callbacks that are not ready at the
        /// time of initialization. This gives them a chance to resume Analytics System
        /// activity after they have acquired the auth token.
        /// </summary>
        /// <param name="oculusAuthToken"> The OCULUS_PLATFORM_ACCESS_TOKEN. May also be the empty string, if this is being used to hydrate a system that was initialized without an auth token ie with 'PAUSED' state. </param>
        public void SetOculusAuthToken(string oculusAuthToken)
        {
            _oculusAuthToken = oculusAuthToken;
            // Applies the chosen mode, which InitializeAnalytics and SetSystemMode keep current; an
            // uninitialized system stays so until InitializeAnalytics.
            if (_activeMode != AnalyticsSystemModeEnum.UNINITIALIZED)
                _activeMode = _activeModeAfterAuth;

            // If it is resuming from a paused state, we still want to get the analytics ID.
            if (string.IsNullOrEmpty(_gameSpecificRID))
                QueueIdRequest(false);
        }

        /// <summary>
        /// Queue a request for the user's RID. This doesnt happen constantly - its queued up by the Analytics Manager on start up.
        /// </summary>
        private void QueueIdRequest(bool isResettingId)
        {
            var getIdParams = new GetIdParams
            {
                replace_rid = isResettingId
            };
                
            _queuedIdRequests.Enqueue(getIdParams);
            Debug.Log($"[Analytics] Queueing Analytics ID request. Replacing ID?: {getIdParams.replace_rid}");
        }

        /// <summary>
        /// This is called regularly by the analytics system to aquire RIDs for the user, which is a Game specific ID and a Platform ID.
        /// </summary>
        public void SendIdRequest()
        {
            // Only one ID request is in flight at a time; the flag is cleared by the success or
            // failure callback.
            if (_idRetrievalActive || !_queuedIdRequests.TryDequeue(out var nextIdParams))
                return;

            // Clearing the RID makes game-specific events wait until the new ID arrives.
            if (nextIdParams.replace_rid)
                _gameSpecificRID = "";
                
            _idRetrievalActive = true;
            _requestSender.SendIdRequest(
                GetGraphAPIUrl(), 
                WebSettings.IDRetrievalEndpointString, 
                nextIdParams,
                OnAnalyticsIDRetrieveSuccess, 
                OnAnalyticsIdRetrieveFailed
                );

            Debug.Log($"[Analytics] ID Request sent.");
        }

        /// <summary>
        /// Deinitializes the Analytics System. Equivalent to Shutdown.
        /// </summary>
        public void Deinitialize() => Shutdown();

        public void FixedUpdate()
        {
            if (GetActiveMode() != AnalyticsSystemModeEnum.ACTIVE)
                return;
            
            // The timestamp delays a retry after a failure; it starts at 0, so the first request
            // goes immediately.
            if (!_idRetrievalActive && _queuedIdRequests.Count > 0 && DateTimeExtensions.GetSecondsSinceEpoch() > _nextIdRetrievalTimestamp) 
                SendIdRequest();
            
            CheckToQueueEvents();
            CheckToSendNextBatch();
        }

        private void CheckToQueueEvents()
        {
            var secondsSinceEpoch = DateTimeExtensions.GetSecondsSinceEpoch();
            // Batches are built at most once per send interval, and the timer advances only when a
            // batch is actually built.
            if (secondsSinceEpoch < _timeOfNextBatchCheck)
                return;

            if (!TryGetNextBatch(out var nextBatch))
                return;

            // Set after a successful build, so with no unsent events the check runs again on the
            // next tick.
            _timeOfNextBatchCheck = secondsSinceEpoch + _secondsBetweenSends;
            
            _analyticsBatchingThread.QueueBatch(nextBatch);
        }
        
        private bool TryGetNextBatch(out LoggerAnalyticsBatch nextBatch)
        {
            bool gotABatch = false;
            nextBatch = null;

            var hasPlatformRID = !string.IsNullOrEmpty(_platformRID);
            var hasSpecificRID = !string.IsNullOrEmpty(_gameSpecificRID);
            var hasPlatformID = !string.IsNullOrEmpty(_platformUserID);
            var hasGameSpecificID = !string.IsNullOrEmpty(_gameSpecificUserID);
            
            // A batch is taken from the pool whenever events exist, even if every event stays
            // queued, so it may be empty.
            if (_unsentEvents.Count > 0)
            {
                nextBatch = PureCSharpPool<LoggerAnalyticsBatch>.GetFromPool();
                gotABatch = true;
                
                // Iterate backwards so removal actually is on the original item (valid indices).
                for (int i = _unsentEvents.Count - 1; i >= 0; i--)
                {
                    var eventToCheck = _unsentEvents[i];
                    // Events whose ID is missing stay in the list for a later pass, and a warning
                    // is logged each pass.
                    if (eventToCheck.EventRequiresAnalyticsID() && !CheckIfIDPresent(eventToCheck, hasPlatformRID, hasSpecificRID, hasPlatformID, hasGameSpecificID))
                    {
                        var idType = eventToCheck.GetIDType().ToString();
                        Debug.LogWarning($"[Analytics] Event remains queued because it requires an {idType}ID " +
                                         "and we dont have one to use.");
                        continue;
                    }
                    
                    // Basic fields are applied now rather than when the event is queued, so IDs
                    // fetched meanwhile are used.
                    _unsentEvents[i].ApplyBasicFields(this);
                    nextBatch.AddEvent(_unsentEvents[i]);
                    _unsentEvents.RemoveAt(i);
                }
            }

            return gotABatch;
        }

        public bool CheckIfIDPresent(BaseAnalyticsEvent analyticsEvent, bool hasPlatformRID, bool hasSpecificRID, bool hasPlatformID, bool hasGameSpecificID)
        {
            switch (analyticsEvent.GetIDType())
            {
                case IDType.NO_ID_NEEDED:
                    return true;
                case IDType.GAME_SPECIFIC_RID:
                    return hasSpecificRID;
                case IDType.OCULUS_PLATFORM:
                    return hasPlatformRID;
                case IDType.PLATFORM_ACCOUNT_ID:
                    return hasPlatformID;
                case IDType.GAME_SPECIFIC_ID:
                    return hasGameSpecificID;
            }
            
            Debug.LogError("Analytics event passed into ID check does not have a valid ID Type. This should never happen.");
            return false;
        }
        
        private void CheckToSendNextBatch()
        {
            // No new send starts while more than three are in flight.
            if (_analyticsBatchingThread.GetActiveSends() > 3)
                return;
            
            if (_analyticsBatchingThread.IsBatchQueueEmpty())
                return;

            // Sends are also spaced by the send interval counted from the last send.
            if (DateTimeExtensions.GetSecondsSinceEpoch() < _analyticsBatchingThread.TimeOfLastSend + _secondsBetweenSends)
                return;
            
            _analyticsBatchingThread.TriggerAsyncSend();
        }
        
        public AnalyticsSystemModeEnum GetActiveMode() => _activeMode;
        
        public void SetSystemMode(AnalyticsSystemModeEnum newMode)
        {
            // The mode cannot change until the system is initialized.
            if (_activeMode == AnalyticsSystemModeEnum.UNINITIALIZED)
            {
                Debug.LogError("Unable to change active state before system is uninitialized.");
                return;
            }

            // Asking for UNINITIALIZED goes through Shutdown so events are flushed and the thread
            // stops.
            if (newMode == AnalyticsSystemModeEnum.UNINITIALIZED)
            {
                Shutdown();
                return;
            }

            _activeMode = newMode;
            _activeModeAfterAuth = newMode;
        }
        
        /// <summary>
        /// Queues up a request to clear previous ID and get a new one.
        /// </summary>
        public void ResetAnalyticsId() => QueueIdRequest(true);
        
        public void Shutdown()
        {
            if (GetActiveMode() == AnalyticsSystemModeEnum.UNINITIALIZED)
            {
                Debug.LogError("You cant shutdown the already uninitialized system.");
                return;
            }
            
            // The flush must run while the mode is still ACTIVE, since FlushAllEvents returns
            // early for any other mode.
            FlushAllEvents();

            _activeMode = AnalyticsSystemModeEnum.UNINITIALIZED;

            // Events still waiting for an ID after the flush are discarded.
            _unsentEvents.Clear();

            _analyticsBatchingThread.Shutdown();
            _analyticsBatchingThread = null;
        }

        public string GetDefaultLogger() => _defaultLogger;

        public string GetSessionId() => _sessionId;
        public string GetPlatformRID() => _platformRID;
        public string GetGameSpecificRID() => _gameSpecificRID;
        public string GetGameSpecificID() => _gameSpecificUserID;
        public string GetPlatformUserID() => _platformUserID;

        protected void FlushAllEvents()
        {
            if (GetActiveMode() != AnalyticsSystemModeEnum.ACTIVE)
                return;
            
            if (!TryGetNextBatch(out var batchToSend))
                return;
            
            // Events are converted here on the calling thread instead of going through the
            // batching thread.
            batchToSend.ConvertEvents();
            SendBatch(batchToSend);
        }

        /// <summary>
        /// Also restarts the session clock and the order counter, so the next event gets order 0.
        /// </summary>
        public void CreateNewSessionId()
        {
            _sessionId = Guid.NewGuid().ToString();
            _sessionStopwatch.Restart();
            _sessionOrder = 0;
        }

        public long GetSessionTimeMS() => _sessionStopwatch.ElapsedMilliseconds;
        public uint GetSessionOrder() => _sessionOrder;
        
        public void IncrementSessionOrder() => _sessionOrder += 1;
        
        public void OnApplicationQuit()
        {
            Shutdown();
        }
        
        /// <summary>
        /// Timestamp will be applied after the call to inject. Batches are created and sent every x time,
        /// so the timestamp will likely be off by that amount if events are queued and generate their timestamps during injection.
        /// This exists to ensure when events are sent in bulk, they are as  close as possible Time wise when they originated
        /// as opposed to groups of events that all have the same timestamp none the less.
        /// </summary>
        /// <param name="newEvents">List of all the events to be sent to analytics by injection.</param>
        /// <param name="isThreaded">Will the events be sent on a background thread? Model is ready for this feature</param>
        public void SendMultipleEventsWithSameTimestamp<T>(List<T> newEvents, bool isThreaded = false) where T : BaseAnalyticsEvent
        {
            // One timestamp shared by all events; each session event still gets its own session
            // time and order.
            int currentSecondsSinceEpoch = DateTimeExtensions.GetSecondsSinceEpoch();
            for (var i = 0; i < newEvents.Count; i++)
            {
                SendAnalyticsEvent(newEvents[i], isThreaded, currentSecondsSinceEpoch);
            }
        }
        
        public void SendAnalyticsEvent<T>(T newEvent, bool isThreaded = false, int timestampToApply = 0) where T : BaseAnalyticsEvent
        {
            if (newEvent == null)
                return;
            
            if (GetActiveMode() == AnalyticsSystemModeEnum.DISABLED)
                return;

            // Prevent the possibility that we pile up a lot of events to the tune of potentially breaking unity.
            if (_unsentEvents.Count > MAX_QUEUE_SIZE && newEvent.EventRequiresAnalyticsID())
            {
                Debug.LogWarning("Need to toss user event as we have too many queued. Happening due to missing Analytics ID for user.");
                return;
            }

            // Time is applied on arrival, before queueing, so a batch built later keeps the
            // original event times.
            newEvent.ApplyTime(this, timestampToApply);
            
            if (isThreaded)
            {
                if (_analyticsBatchingThread == null)
                {
                    Debug.LogError("[Analytics] Cannot queue threaded event - batching thread not initialized");
                    return;
                }
                _analyticsBatchingThread.QueueThreadedMessage(newEvent);
            }
            else
                _unsentEvents.Add(newEvent);
        }
        
        public void SendBatch(LoggerAnalyticsBatch batch)
        {
            _analyticsBatchingThread.BatchSent();
            _requestSender.SendBatchRequest(GetGraphAPIUrl(), WebSettings.AnalyticsLoggingEndpoint, batch, OnBatchSuccess, OnBatchFailed);
        }

        #endregion

        #region Web Events

        /// <summary>
        /// A successful request can still contain a negative response. We should log this and we can always fix up the data client side.
        /// </summary>
        private void OnAnalyticsIDRetrieveSuccess(string result, LoggerAnalyticsBatch _)
        {
            // A response missing some fields leaves those IDs null, and events needing them stay
            // queued.
            var idResult =JsonUtility.FromJson<IdResponse>(result);
                
            _gameSpecificRID = idResult.rid;
            _platformRID = idResult.platform_rid;
            _platformUserID = idResult.platform_account_id;
            _gameSpecificUserID = idResult.game_specific_id;
            
            _idRetrievalActive = false;
            
            Debug.Log($"[Analytics] Analytics ID Retrieval Success. Game Specific RID: {_gameSpecificRID ?? "Did not retrieve"} " +
                           $"Platform RID: {_platformRID ?? "Did not retrieve"} Game Specific ID: {_gameSpecificUserID ?? "Did not retrieve"} Platform ID: {_platformUserID ?? "Did not retrieve"}");
        }
        
        private void OnAnalyticsIdRetrieveFailed(Exception e, FailedPostRequest failedRequest)
        {
            Debug.LogError("[Analytics] Analytics ID Retrieval Failed. Requeued...");

            int currentTimestamp = DateTimeExtensions.GetSecondsSinceEpoch();
            // For example a failure at second 1000 allows the retry after second 1003.
            _nextIdRetrievalTimestamp = currentTimestamp + FAILED_RID_RETRIEVE_RETRY_SECONDS;
            _idRetrievalActive = false;
            // The request is rebuilt from the JSON that was sent, so the replace_rid flag survives
            // the retry.
            _queuedIdRequests.Enqueue(JsonUtility.FromJson<GetIdParams>(failedRequest.Json));
        }
        /// <summary>
        /// Batch succeeded so the batch itself should be returned to the pool
        /// </summary>
        private void OnBatchSuccess(string result, LoggerAnalyticsBatch batch)
        {
            // Parse response to validate
            var response = JsonUtility.FromJson<AnalyticsPostResponse>(result);

            // Consider other known cases where the server returned an error as failed rather than success.
            if (!response.success)
            {
                // The synthetic failure passes a null exception, so OnBatchFailed must not rely on
                // e.
                OnBatchFailed(null, new FailedPostRequest()
                {
                    Path = "AnalyticsEndpoint",
                    Json = "",
                    ErrorMessage = response.error_message,
                    AttemptsMade = batch.FailedAttempts,
                    Batch = batch
                });
                return;
            }

            // Returned before the mode check, so the batch goes back to the pool even after
            // Shutdown.
            PureCSharpPool<LoggerAnalyticsBatch>.Return(batch);
            Debug.Log("[Analytics] Batch Success");

            // After Shutdown the batching thread is null, so it must not be touched; a Shutdown
            // on the main thread can also end between this check and the call below.
            if (_activeMode == AnalyticsSystemModeEnum.UNINITIALIZED)
                return;
            
            _analyticsBatchingThread?.OnBatchAttempted();
        }

        private void OnBatchFailed(Exception e, FailedPostRequest request)
        {
            Debug.LogError($"[Analytics] Batch Failed: {request.ErrorMessage}");
            
            // We aborted/shutdown before attempting to send this - so we have no downside to returning it for a subsequent reuse/release to be allocated better.
            if (GetActiveMode() == AnalyticsSystemModeEnum.UNINITIALIZED)
            {
                // After Shutdown the batch is released instead of being retried.
                PureCSharpPool<LoggerAnalyticsBatch>.Return(request.Batch);
                return;
            }
            
            // Counts as attempted even when the batch is then requeued, so the in-flight send
            // count drops.
            _analyticsBatchingThread?.OnBatchAttempted();

            // A batch is retried until its failed count passes three; in DISABLED mode it is
            // discarded at once.
            if (GetActiveMode() == AnalyticsSystemModeEnum.DISABLED || request.Batch.FailedAttempts > LoggerAnalyticsBatch.FAILED_BATCH_RETRIES)
            {
                Debug.LogError("Batch failed more than 3 times. Throwing away batch.");
                PureCSharpPool<LoggerAnalyticsBatch>.Return(request.Batch);
                return;
            }
            
            request.Batch.OnBatchFailed();
            
            _analyticsBatchingThread?.QueueBatch(request.Batch);
        }

        #endregion
    }
}
