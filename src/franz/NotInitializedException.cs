namespace franz;

// not for use by callers. Trying to catch too many exceptions in too many places, this explains the error better
public class NotInitializedException : Exception  
{
    /// <summary>
    /// Thrown by Telefranz.Instance when Configure has not been called yet.
    /// </summary>
    public NotInitializedException(String message) : base(message)
    {
    }
}
