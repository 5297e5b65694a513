namespace EnvOptimizer.Auth;

public sealed class AuthException : Exception
{
    /// <summary>
    /// Status 0 means no HTTP status applies.
    /// </summary>
    public AuthException(string code, string message, int status = 0, Exception? inner = null)
        : base(message, inner)
    {
        Code = code;
        Status = status;
    }

    public string Code { get; }
    public int Status { get; }

    /// <summary>True when the server could not be reached at all.</summary>
    public bool IsNetwork => Code == "network";
    /// <summary>True when the local session or signature state is bad and a re-handshake may recover.</summary>
    public bool IsSessionIssue => Status == 401 || Code == "no_session" || Code == "bad_signature";
}
