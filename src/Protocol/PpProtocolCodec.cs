using System;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// Separators used inside attribute values and parent paths.
    /// </summary>
    public static class PpProtocolCodec
    {
        /// <summary>
        /// Separates the entries of the src, mergekeys and sort attributes.
        /// </summary>
        public static string SeperatorForList
        {
            get { return s_seperatorForList; }
        }

        /// <summary>
        /// Separates the ids of a parent path, for example "settings/colors".
        /// </summary>
        public static string SeperatorForParents
        {
            get { return s_seperatorForParents; }
        }

        #region PRIVATE VARIABLES
        private static string s_seperatorForList = ";";
        private static string s_seperatorForParents = "/";
        #endregion
    }
}
