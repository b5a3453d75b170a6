/*
 * Builds a parsed command from a command type and a slice of raw payload bytes. The constructor
 * copies the slice into a buffer of its own, then ParseCommandArgs picks a CommandDecoder routine
 * by type, which fills the argument list. ToString formats those arguments for logging. Types
 * without payload keep an empty list, while INVALID and any type without a case throw, so every
 * constructed Command has passed parsing.
 */
using System;
using System.Collections.Generic;
using PortablePersonality.Protocol;

namespace PortablePersonality.Service
{
    public class Command
    {
        private PpCommand m_commandID = PpCommand.INVALID;
        /// <summary>
        /// Private copy of the payload slice, so later writes to the caller's buffer do not change
        /// this command.
        /// </summary>
        private byte[] m_rawPayload = null;
        private List<Object> m_commandArgs = null;

        /// <summary>
        /// payload.Length is read before any constructor body runs, so a null payload throws
        /// NullReferenceException even before the INVALID check.
        /// </summary>
        public Command(PpCommand commandType, byte[] payload)
            : this(commandType, payload, 0, payload.Length) { }

        /// <summary>
        /// Takes the first length bytes: for a 100-byte receive buffer with length 12, bytes 0 to
        /// 11 are copied.
        /// </summary>
        public Command(PpCommand commandType, byte[] payload, int length)
            : this(commandType, payload, 0, length) { }

        /// <summary>
        /// Example: start 4, length 10 copies payload[4..13] into indices 0..9. If start plus
        /// length runs past the payload, Array.Copy throws. A negative length already fails when
        /// the array is allocated.
        /// </summary>
        public Command(PpCommand commandType, byte[] payload, int start, int length)
        {
            // Rejected here, before any copy or parse work.
            if (commandType == PpCommand.INVALID)
                throw new PpCommandParserException("Invalid Command Type");
            this.m_commandID = commandType;
            this.m_rawPayload = new byte[length];
            Array.Copy(payload, start, this.m_rawPayload, 0, length);
            // Created before parsing, so commands with no payload keep an empty list rather than
            // null, and ArgCount stays usable.
            this.m_commandArgs = new List<object>();
            this.ParseCommandArgs();
        }

        public override string ToString()
        {
            // The command name is always printed, followed by two tabs, even when no arguments
            // follow.
            string result = PpConverter.PpCommand2String(this.m_commandID) + "\t\t";
            switch (this.m_commandID)
            {
                case PpCommand.SEND_INITSESSION:
                    // Formats only when exactly three arguments exist. They are cast in the order
                    // Guid, profiling mode, string, so a decoder producing other types there would
                    // make ToString throw InvalidCastException.
                    if (this.m_commandArgs.Count == 3)
                        result += ((Guid)this.m_commandArgs[0]).ToString() + "; " + ((PpProfilingMode)this.m_commandArgs[1]).ToString() + "; " + ((string)this.m_commandArgs[2]);
                    break;

                case PpCommand.DEVICEID:
                case PpCommand.SEND_LIST:
                case PpCommand.SEND_ITEM:
                case PpCommand.SEND_INFO:
                    // Every argument is cast to string, and each one is followed by "; ", so the
                    // text ends with a trailing separator.
                    for (int i = 0; i < m_commandArgs.Count; i++)
                        result += ((string)this.m_commandArgs[i]) + "; ";
                    break;

                case PpCommand.INVALID:
                    break;

                // All other types print only their name and tabs.
                default:
                    break;
            }
            return result;
        }

        #region Bulk-Parsing: Binary Payload -> Command Arguments
        /// <summary>
        /// Called once from the constructor. Its switch on the command type decides which decoder
        /// interprets m_rawPayload, and each decoder receives the argument list by ref.
        /// </summary>
        private void ParseCommandArgs()
        {
            switch (this.m_commandID)
            {
                case PpCommand.SEND_INITSESSION: // 1
                    // Description: verify P2 Service and initialize a profiling session
                    // Format:      INITSESSION MAGIC + PROF_MODE + DATE
                    CommandDecoder.Dec_SEND_INITSESSION(ref this.m_commandArgs, this.m_rawPayload);
                    break;
                case PpCommand.SEND_ITEM:
                    // Description: Communicate a desired item by its URI for further processing
                    // Format:      ITEM URI
                    // Payload:     Platform dependend
                    CommandDecoder.Dec_SEND_ITEM(ref this.m_commandArgs, this.m_rawPayload);
                    break;
                case PpCommand.SEND_LIST:
                    // Description: Communicate a desired list by its URI for further processing
                    // Format:      LIST URI
                    // Payload:     Platform dependend
                    CommandDecoder.Dec_SEND_LIST(ref this.m_commandArgs, this.m_rawPayload);
                    break;
                case PpCommand.SEND_INFO:
                    // Description: Communicate a desired list of commands by its URI for further processing
                    // Format:      INFO URI
                    // Payload:     Platform dependend
                    CommandDecoder.Dec_SEND_INFO(ref this.m_commandArgs, this.m_rawPayload);
                    break;
                case PpCommand.SEND_PROFILE_INFO: // 7
                    CommandDecoder.Dec_SEND_PROFILE_INFO(ref this.m_commandArgs, this.m_rawPayload);
                    break;
                case PpCommand.SEND_PROFILE: // 9
                    CommandDecoder.Dec_SEND_PROFILE(ref this.m_commandArgs, this.m_rawPayload);
                    break;
                case PpCommand.SEND_CLEAN_PROFILE:
                    CommandDecoder.Dec_SEND_CLEAN_PROFILE(ref this.m_commandArgs, this.m_rawPayload);
                    break;

                case PpCommand.REQ_PROFILE: // 8
                    CommandDecoder.Dec_REQ_PROFILE(ref this.m_commandArgs, this.m_rawPayload);
                    break;

                case PpCommand.REQ_CLEAN_PROFILE: // 20
                    CommandDecoder.Dec_REQ_CLEAN_PROFILE(ref this.m_commandArgs, this.m_rawPayload);
                    break;
                case PpCommand.SEND_REGISTER_PROFILE_LISTENER: // 12
                    CommandDecoder.Dec_SEND_REGISTER_PROFILE_LISTENER(ref this.m_commandArgs, this.m_rawPayload);
                    break;

                case PpCommand.REQ_PROFILE_INFO: // 6
                    CommandDecoder.Dec_REQ_PROFILE_INFO(ref this.m_commandArgs, this.m_rawPayload);
                    break;
                case PpCommand.SEND_URI:
                    // Description: Communicate a desired URI
                    // Format:      URI STRING
                    // Payload:     Platform dependend
                    CommandDecoder.Dec_SEND_URI(ref this.m_commandArgs, this.m_rawPayload);
                    break;
                case PpCommand.SEND_SERVICE_URI: // 22
                    CommandDecoder.Dec_SEND_SERVICE_URI(ref this.m_commandArgs, this.m_rawPayload);
                    break;
                case PpCommand.SEND_MSG: // 11
                    CommandDecoder.Dec_SEND_MSG(ref this.m_commandArgs, this.m_rawPayload);
                    break;

                case PpCommand.REQ_CLIENT_INFO: // 16
                    CommandDecoder.Dec_REQ_CLIENT_INFO(ref this.m_commandArgs, this.m_rawPayload);
                    break;

                case PpCommand.SEND_CLIENT_INFO: // 17
                    CommandDecoder.Dec_SEND_CLIENT_INFO(ref this.m_commandArgs, this.m_rawPayload);
                    break;
                case PpCommand.SEND_RELAY: // 18
                    CommandDecoder.Dec_SEND_RELAY(ref this.m_commandArgs, this.m_rawPayload);
                    break;
                // These types carry no arguments, so the list stays empty and any payload bytes
                // are kept but not interpreted.
                case PpCommand.DEVICEID:
                case PpCommand.MODE:
                case PpCommand.SEND_DONE:
                case PpCommand.SEND_SESSION_END:
                    break; // Nothing to do here...
                case PpCommand.INVALID:
                    throw new PpCommandParserException("Command of type \"INVALID\" cannot be parsed.");
                // A PpCommand value with no case here makes construction fail, so a new command
                // type needs its own case to be usable.
                default:
                    throw new PpCommandParserException("Command of type \"" + this.m_commandID.ToString() + "\" cannot be parsed.");
            }
        }
        #endregion Bulk-Parsing: Binary Payload -> Command Arguments

        #region Properties
        public PpCommand CommandType
        {
            get { return m_commandID; }
        }

        /// <summary>
        /// Returns the live list rather than a copy, so callers that modify it change this
        /// command's arguments and its ToString output.
        /// </summary>
        public List<Object> Args
        {
            get { return m_commandArgs; }
        }

        /// <summary>
        /// Zero for the types that parse nothing.
        /// </summary>
        public int ArgCount
        {
            get { return m_commandArgs.Count; }
        }
        #endregion Properties
    }
}
