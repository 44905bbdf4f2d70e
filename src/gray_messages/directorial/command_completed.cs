using System;

namespace gray_messages.directorial
{
    public class command_completed : command_ended
    {
        public Int32 exit_code { get; set; }
        /// <summary>
        /// In milliseconds, unlike the unitless runtime fields of other messages.
        /// </summary>
        public Int64 runtimeMilliseconds { get; set; }
    }
}
