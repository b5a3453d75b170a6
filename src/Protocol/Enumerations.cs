using System;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// Command types of the P2 protocol. The value is the command byte of a frame.
    /// </summary>
    public enum PpCommand : byte
    {
        INVALID = 0,
        SEND_INITSESSION = 1,
        SEND_LIST = 2,
        SEND_ITEM = 3,
        SEND_INFO = 4,
        SEND_SESSION_END = 5,
        REQ_PROFILE_INFO = 6,
        SEND_PROFILE_INFO = 7,
        REQ_PROFILE = 8,
        SEND_PROFILE = 9,
        SEND_DONE = 10,
        SEND_MSG = 11,
        SEND_REGISTER_PROFILE_LISTENER = 12,
        SEND_EVENT_PROFILE_UPDATED = 13,
        SEND_EVENT_PROFILE_DISTRIBUTED = 14,
        SEND_EVENT_SYNCHRONIZED = 15,
        REQ_CLIENT_INFO = 16,
        SEND_CLIENT_INFO = 17,
        SEND_RELAY = 18,
        SEND_URI = 19,
        REQ_CLEAN_PROFILE = 20,
        SEND_CLEAN_PROFILE = 21,
        SEND_SERVICE_URI = 22,
        DEVICEID = 23,
        MODE = 24
    }

    /// <summary>
    /// How the values of an info node are merged. Stored in the "mergemode" attribute.
    /// </summary>
    public enum PpMergeMode
    {
        UNSPECIFIED = 0,
        OVERWRITE = 1,
        MERGE_KEY = 2,
        MERGE_TEST = 3,
        MERGE_ADD = 4,
        MERGE_INTEGER = 5,
        MERGE_MIN = 6,
        MERGE_MAX = 7,
        MERGE_MULTIPLY = 8,
        MERGE_ENABLED = 9,
        MERGE_DISABLED = 10,
        MERGE_OVERRIDE = 11
    }

    /// <summary>
    /// How a profiling session treats the provider's stored profile.
    /// </summary>
    public enum PpProfilingMode
    {
        /// <summary>
        /// The stored profile stays the base and is updated with what the session changed.
        /// </summary>
        UseOldButUpdateWithNew = 0,
        /// <summary>
        /// The session profile replaces the stored one.
        /// </summary>
        UseNew = 1
    }
}
