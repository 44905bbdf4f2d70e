namespace gray_messages.directorial
{
    /// <summary>
    /// runs for too long, time to decide if harshly dies or not
    /// </summary>
    public class command_expired : command_ended
    {

    }
}
