/*
 * Defines the pooled analytics event types. Events get client time (and, for session events,
 * session time and order) when AnalyticsManager.SendAnalyticsEvent queues them. Logger, user ID
 * and session ID are filled by ApplyBasicFields only when the manager moves an event into a batch,
 * and the event is then serialized into a LoggerAnalyticsEvent. Because IDs are filled at batching
 * time, an event queued before the RID arrives still carries it once sent. ReturnedToPool chains
 * from subclass to base, so every layer clears its own fields.
 */
using UnityEngine;
using ALVALIX.Networking;
using ALVALIX.Utility;
using Newtonsoft.Json;

namespace ALVALIX.Analytics
{
    [System.Serializable]
    public class BaseAnalyticsEvent : IPureCSharpPoolElement
    {
        /// <summary>
        /// Kept out of the serialized payload; ConvertToLoggerEvent sends it as a separate field of
        /// the LoggerAnalyticsEvent instead.
        /// </summary>
        [JsonIgnore]
        public string logger { get; set; }
        
        [JsonIgnore]
        public bool CreatedByPool { get; set; }
    
        /// <summary>
        /// Seconds since epoch, set by ApplyTime when the event is queued.
        /// </summary>
        public int client_time;
        
        public virtual IDType GetIDType()
        {
            return IDType.NO_ID_NEEDED;
        }

        /// <summary>
        /// The manager keeps events that return true here in its unsent list until CheckIfIDPresent
        /// finds the matching ID.
        /// </summary>
        public virtual bool EventRequiresAnalyticsID()
        {
            return GetIDType() != IDType.NO_ID_NEEDED;
        }

        /// <summary>
        /// Called by PureCSharpPool.Return after the object is stored, so a reused event starts
        /// with an empty logger and zero time.
        /// </summary>
        public virtual void ReturnedToPool()
        {
            logger = "";
            client_time = 0;
        }

        public virtual LoggerAnalyticsEvent ConvertToLoggerEvent()
        {
            // Serializes the whole concrete event with Newtonsoft, so every public field of the
            // subclass lands in analytics_event, while the JsonIgnore members stay out.
            var newEvent = new LoggerAnalyticsEvent
            {
                logger = logger,
                analytics_event = JsonConvert.SerializeObject(this)
            };

            return newEvent;
        }
        
        /// <summary>
        /// This function is used in the PureCSharpPool system. Overriding this function is TEMPORARY and is likely to be deprecated along with
        /// the pool mechanism itself, so that best practices can be observed. Take caution and maintain order.
        /// </summary>
        public virtual void ReturnEventToPool()
        {
            Debug.LogWarning("You should implement a return event to pool method on your event classes. If you're not pooling events, you should.");
        }

        /// <summary>
        /// If a specific timestamp to use when applying time is needed, pass it in as 'timestamp'.
        /// </summary>
        public virtual void ApplyTime(AnalyticsManager manager, int timestamp = 0)
        {
            // Zero means no timestamp was given. SendMultipleEventsWithSameTimestamp passes one
            // shared nonzero value, so every event in that group gets the same second.
            client_time = timestamp != 0 ? timestamp : DateTimeExtensions.GetSecondsSinceEpoch();
        }

        public virtual void ApplyBasicFields(AnalyticsManager manager)
        {
            // A logger set on the event wins; only a null or empty one falls back to the manager's
            // default.
            if (string.IsNullOrEmpty(logger))
                logger = manager.GetDefaultLogger();
        }
    }

    [System.Serializable]
    public class CallStackAnalyticsEvent : UserSessionAnalyticsEvent
    {
        public string build_id;
        public string environment;
        public string event_message;
        public string call_stack;
        
        public override IDType GetIDType()
        {
            // user_id is therefore filled from PlatformUserID, and the manager holds this event
            // until that ID is known.
            return IDType.PLATFORM_ACCOUNT_ID;
        }
        
        public override void ApplyBasicFields(AnalyticsManager manager)
        {
            base.ApplyBasicFields(manager);

            // Build and environment are the values given to InitializeAnalytics, read when the
            // event is batched.
            build_id = manager.BuildID;
            environment = manager.Environment;
        }
        
        public override void ReturnEventToPool()
        {
            PureCSharpPool<CallStackAnalyticsEvent>.Return(this);
        }
        public override void ReturnedToPool()
        {
            base.ReturnedToPool();
            
            call_stack = "";
            event_message = "";
            environment = "";
            build_id = "";
        }
    }

    [System.Serializable]
    public abstract class UserSessionAnalyticsEvent : BaseAnalyticsEvent
    {
        public string user_id;

        public string session_id;
        public long session_time;
        public uint session_order;
        
        public override IDType GetIDType()
        {
            return IDType.GAME_SPECIFIC_RID;
        }

        public override bool EventRequiresAnalyticsID()
        {
            // Always true, even if a subclass overrides GetIDType to return NO_ID_NEEDED; in that
            // case CheckIfIDPresent lets the event through at once.
            return true;
        }

        public override void ReturnEventToPool()
        {
            Debug.LogWarning("You should implement a return event to pool method on your event classes. If you're not pooling events, you should.");
        }
        
        public override void ReturnedToPool()
        {
            base.ReturnedToPool();
            
            user_id = "";
            session_id = "";
            session_time = 0;
            session_order = 0;
        }

        public override void ApplyTime(AnalyticsManager manager, int timestamp = 0)
        {
            // The order is read and then incremented. After CreateNewSessionId, the first queued
            // event gets session_order 0 and the next gets 1. session_time is the stopwatch
            // milliseconds since that restart.
            base.ApplyTime(manager, timestamp);
            
            session_time = manager.GetSessionTimeMS();
            session_order = manager.GetSessionOrder();

            manager.IncrementSessionOrder();
        }

        public override void ApplyBasicFields(AnalyticsManager manager)
        {
            base.ApplyBasicFields(manager);
            
            // Filled at batching time, after the manager has confirmed that the ID for this
            // event's type is present.
            user_id = GetIDForEvent(manager);
            session_id = manager.GetSessionId();
        }

        private string GetIDForEvent(AnalyticsManager manager)
        {
            switch (GetIDType())
            {
                case IDType.GAME_SPECIFIC_RID:
                    return manager.GameSpecificRID;
                case IDType.OCULUS_PLATFORM:
                    return manager.PlatformRID;
                case IDType.GAME_SPECIFIC_ID:
                    return manager.GameSpecificUserID;
                case IDType.PLATFORM_ACCOUNT_ID:
                    return manager.PlatformUserID;
            }

            // A subclass returning NO_ID_NEEDED, or any other type not listed above, lands here
            // and is sent with a null user_id.
            Debug.LogError("[ALVALIX Analytics] IDType not found in GetIDForEvent. This should never happen. Returning null. IDType: " + GetIDType());
            return null;
        }
    }
}
