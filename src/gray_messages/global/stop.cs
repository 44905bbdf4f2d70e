namespace gray_messages.@global
{
    public class stop : message
    {
        /// <summary>
        /// Telefranz exits only when this equals its own configured name.
        /// </summary>
        public string name { get; set; }
    }
}
