using System;
using System.Net.Http;
using UnityEngine;

//Send Post Response
public struct AnalyticsPostResponse
{
    public bool success;
    public string error_message;
}

/// <summary>
/// NO_ID_NEEDED is the first member, so a default IDType value means no ID is required.
/// </summary>
public enum IDType
{
    NO_ID_NEEDED,
    GAME_SPECIFIC_RID,
    OCULUS_PLATFORM,
    GAME_SPECIFIC_ID,
    PLATFORM_ACCOUNT_ID
}

namespace ALVALIX.Analytics
{
    //Used to send out our ID Request
    [System.Serializable]
    public struct GetIdParams
    {
        public bool replace_rid;
    }

    //Struct for our ID response
    [System.Serializable]
    public struct IdResponse
    {
        /// <summary>
        /// Field names stay in snake case because serializers use them as the keys.
        /// </summary>
        public string rid;
        public string platform_rid;
        public string platform_account_id;
        public string game_specific_id;
    }

    public enum AnalyticsSystemModeEnum
    {
        ACTIVE,
        PAUSED,
        DISABLED,
        /// <summary>
        /// UNINITIALIZED is last, so default(AnalyticsSystemModeEnum) is ACTIVE, not UNINITIALIZED.
        /// </summary>
        UNINITIALIZED
    }

    //Struct needed for our API
    [System.Serializable]
    public struct LoggerAnalyticsEvent
    {
        public string logger;
        public string analytics_event;
    }
}
