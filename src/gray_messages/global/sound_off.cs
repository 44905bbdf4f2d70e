namespace gray_messages.@global

{
    /// <summary>
    /// Has no fields; receiving one makes every Telefranz publish its report.
    /// </summary>
    public class sound_off : message
    {
    }
}
