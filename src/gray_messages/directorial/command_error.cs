namespace gray_messages.directorial
{
    public class command_error : message
    {
        public string command { get; set; }
        /// <summary>
        /// Unsigned; unlike command_completed, this message carries no exit code.
        /// </summary>
        public uint  runtime { get; set; }
        public string stderr { get; set; } // this is 'raw' data from the program output
    }
}
