namespace gray_messages.directorial
{
    /// <summary>
    /// Abstract, so addHandler's new() constraint rules it out; subscribe to subclasses.
    /// </summary>
    abstract public class command_ended : message
    {
        public string command { get; set; }
        public string stdout { get; set; }
        public string stderr { get; set; }
    }
}
