using System.Threading.Channels;

namespace gray_messages.directorial
{
    /// <summary>
    /// Mirrors command_error, but carries stdout instead of stderr.
    /// </summary>
    public class command_output : message
    {
        public string command { get; set; }
        public uint  runtime { get; set; }
        public string stdout { get; set; } // this is 'raw' data from the program output
    }
}
