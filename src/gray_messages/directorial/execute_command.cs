using System;

namespace gray_messages.directorial
{
    public class execute_command : message
    {
        public string command { get; set; }
        public string args { get; set; }
        /// <summary>
        /// Nullable, so a command may be sent without any timeout.
        /// </summary>
        public TimeSpan? timeout { get; set; }
    }
}
