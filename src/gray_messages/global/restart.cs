namespace gray_messages.@global;

/// <summary>
/// Its topic is its full type name, gray_messages.global.restart.
/// </summary>
public class restart : message
{
    public string name { get; set; }
}
