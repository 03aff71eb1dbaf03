namespace Nexus.Client
{
    /// <summary>
    /// HTTP numbers, as the server uses them in Status commands and the transport reports them.
    /// </summary>
    public enum HttpStatusCodes
    {
        OK = 200,
        MULTIPLE_CHOICES = 300,
        MOVED_PERMANENTLY = 301,
        FOUND = 302,
        SEE_OTHER = 303,
        NOT_MODIFIED = 304,
        USE_PROXY = 305,
        SWITCH_PROXY = 306,
        TEMPORARY_REDIRECT = 307,
        PERMANENT_REDIRECT = 308,
        UNAUTHORIZED = 401,
        INTERNAL_SERVER_ERROR = 500,
        USER_ALREADY_REGISTERED = 510
    }

    /// <summary>
    /// Server error numbers that appear in a message as "(code)".
    /// </summary>
    public enum NexusErrorCodes
    {
        ERR_ALREADY_REGISTERED = 1001,
        ERR_REGISTER_SNID_EMPTY = 1002
    }

    public enum ErrorResponse
    {
        ClientUpdateNeeded = 1003
    }
}
