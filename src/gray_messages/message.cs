using Newtonsoft.Json;

namespace gray_messages
{
    public abstract class message
    {
        /// <summary>
        /// Computed from the runtime type; it is serialized but never read back.
        /// </summary>
        public string type { get => GetType().ToString(); }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
