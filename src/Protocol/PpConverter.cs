using System;

namespace PortablePersonality.Protocol
{
    /// <summary>
    /// Conversions and checks of protocol values.
    /// </summary>
    public static class PpConverter
    {
        /// <summary>
        /// Returns INVALID for every byte that is no defined command.
        /// </summary>
        public static PpCommand Byte2PpCommand(byte commandByte)
        {
            if (!Enum.IsDefined(typeof(PpCommand), commandByte))
                return PpCommand.INVALID;
            return (PpCommand)commandByte;
        }

        public static string PpCommand2String(PpCommand command)
        {
            return command.ToString();
        }

        public static bool IsValidMergeMode(int mergeMode)
        {
            return Enum.IsDefined(typeof(PpMergeMode), mergeMode);
        }

        /// <summary>
        /// A user name has 8 to 16 letters or digits. Other characters, like the '_' that separates
        /// account and GUID in provider file names, are not allowed.
        /// </summary>
        public static bool IsValidUsernameFormat(string userName)
        {
            if (userName.Length < 8 || userName.Length > 16)
                return false;

            foreach (char c in userName)
            {
                if (!char.IsLetterOrDigit(c))
                    return false;
            }
            return true;
        }
    }
}
