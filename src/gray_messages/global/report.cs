using System.Collections.Generic;
using Newtonsoft.Json;

namespace gray_messages.@global
{
    public class report : message
    {
        public string name { get; set; }
        public string host { get; set; }
        
        public class Capabilites 
        {
            /// <summary>
            /// Left null when Telefranz was given no commands, and serialized as null.
            /// </summary>
            public IEnumerable<string> commands { get; set; }
            public IEnumerable<string> checks { get; set; }
        }
        
        public Capabilites capabilites { get; set; } = new Capabilites();

        public List<string> errors { get; set; } = new List<string>();
        public List<string> warnings { get; set; } = new List<string>();

        public enum status
        {
            Good,
            Warnings,
            Errors
        }

        /// <summary>
        /// Errors outrank warnings; null or empty lists count as none.
        /// </summary>
        public status GetStatus()
        {
            if (errors?.Count > 0)
                return status.Errors;
            else 
                if (warnings?.Count > 0)
                return status.Warnings; 
            return status.Good;
        }
    }
}
