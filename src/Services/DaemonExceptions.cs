namespace Alvavan.UI.Services;

/// <summary>
/// The engine answered a request with an error. Message is the engine's error code (for example
/// "download_not_found" or "file not found"), which callers compare and turn into text.
/// </summary>
public sealed class DaemonErrorException : Exception
{
    public DaemonErrorException(string code) : base(code)
    {
    }
}

/// <summary>
/// The engine could not be reached, or the connection broke before it answered. Message is shown
/// to the user as it is.
/// </summary>
public sealed class DaemonUnavailableException : Exception
{
    public DaemonUnavailableException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
