using System.Collections;
namespace Nexus.Protocol.HiveSync
{
    /// <summary>
    /// StatusCode consts as defined by the HiveSync Protocol.
    /// </summary>
	public sealed class StatusCode
	{
        /// <summary>Request being processed.</summary>
        public const short IN_PROGRESS = 101;
        /// <summary>Request was successful.</summary>
        public const short OK = 200;
        /// <summary>Request was successful and an item was added or replaced.</summary>
        public const short ITEM_ADDED = 201;
        /// <summary>Request has been accepted but is still being processed.</summary>
        public const short ACCEPTED_FOR_PROCESSING = 202;
        /// <summary>Request was successful but the response to an item from a Get is a local copy.</summary>
        public const short NONAUTHORITATIVE_RESPONSE = 203;
        /// <summary>Request was successful but there is no response data.</summary>
        public const short NO_CONTENT = 204;
        /// <summary>Request was successful and the server has deleted all data in the database.</summary>
        public const short RESET_CONTENT = 205;
        /// <summary>Request was successful but the server cannot return all of the requested data.</summary>
        public const short PARTIAL_CONTENT = 206;
        /// <summary>Request was successful and a conflict occurred.</summary>
        public const short CONFLICT_RESOLVED_WITH_MERGE = 207;
        /// <summary>Request was successful and a conflict occurred successfully.</summary>
        public const short CONFLICT_RESOLVED_WITH_CLIENT_COMMAND_WINNING = 208;
        /// <summary>Request was successful and a conflict occurred resulting in a duplicate.</summary>
        public const short CONFLICT_RESOLVED_WITH_DUPLICATE = 209;
        /// <summary>Request was successful but the item could not be recovered.</summary>
        public const short DELETE_WITHOUT_ARCHIVE = 210;
        /// <summary>Request was successful but the item was not deleted because it was not found.</summary>
        public const short ITEM_NOT_DELETED = 211;
        /// <summary>Authentication was accepted.  Resend the request with the new nonce. The server Results indicates the Cred element, if any, sent by the client.</summary>
        public const short AUTHENTICATION_ACCEPTED = 212;
        /// <summary>Sync complete.</summary>
        public const short SYNC_COMPLETE = 300;
        /// <summary>Client side item, install, was not supported by the client.</summary>
        public const short INSTALL_APPLICATION = 301;
        /// <summary>Update an application.</summary>
        public const short UPDATE_APPLICATION = 302;
        /// <summary>Perform a client side synchronization.</summary>
        public const short SYNC_REQUIRED = 303;
        /// <summary>Perform a client Sync operation.</summary>
        public const short EXEC_REQUIRED = 304;
        /// <summary>Force a server side data store synchronization.</summary>
        public const short FSYNC_REQUIRED = 305;
        /// <summary>Perform a client software update.</summary>
        public const short CLIENT_SOFTWARE_UPDATE_REQUIRED = 306;
        /// <summary>Recover the application in-case there is a crash.</summary>
        public const short RECOVER_APPLICATION = 307;
        /// <summary>This version of the application is no longer supported.</summary>
        public const short CLIENT_SOFTWARE_UPDATE_REQUIRED_MANDATORY = 308;
        /// <summary>Bad Request. The Request contained a syntax error.</summary>
        public const short BAD_REQUEST = 400;
        /// <summary>Invalid Credentials.  An incorrect response to an authentication challenge was received.</summary>
        public const short INVALID_CREDENTIALS = 401;
        /// <summary>Payment Required.  User account does not have enough credit to fulfill this request.</summary>
        public const short PAYMENT_REQUIRED = 402;
        /// <summary>Forbidden. Not authorized to fulfill this request.</summary>
        public const short FORBIDDEN = 403;
        /// <summary>Not Found. The server could not find the DataStore area specified in the Target or the target in the DataStore area it is requesting to get or put.</summary>
        public const short NOT_FOUND = 404;
        /// <summary>Command Not Allowed.</summary>
        public const short COMMAND_NOT_ALLOWED = 405;
        /// <summary>The server could not fulfill the request because an optional feature was required by the server and is not supported by the client.</summary>
        public const short OPTIONAL_FEATURE_NOT_SUPPORTED = 406;
        /// <summary>The server did not reply to a client challenge because the client omitted the Cred element from the Header.</summary>
        public const short MISSING_CREDENTIALS = 407;
        /// <summary>The server received a communication failure from the client or an anticipated response time is too long.  The server freed all resources for the Target and/or SyncSession.</summary>
        public const short REQUEST_TIMEOUT = 408;
        /// <summary>The requested address of the recipient was not acceptable because the Label refers to the address of a sender.  Or a change was made to an item that occurred to an HTML item since the last synchronization.</summary>
        public const short UPDATE_CONFLICT = 409;
        /// <summary>The server no longer supports the Item or DataStore location sent by the client.</summary>
        public const short GONE = 410;
        /// <summary>The server requires the Meta element size attribute to receive a new object over 2K bytes and also requires the Meta element with a or Get, or MIME type to receive a new SMS.</summary>
        public const short SIZE_REQUIRED = 411;
        /// <summary>The server received a truncated Command.</summary>
        public const short INCOMPLETE_COMMAND = 412;
        /// <summary>The server could not the request because the client sent an item that was larger than the server is willing or able to process.</summary>
        public const short REQUESTED_ENTITY_TOO_LARGE = 413;
        /// <summary>The Target in a Put or Add command was too large.  This generally means that a client implementation requested a too-long target in its Message Command.</summary>
        public const short URI_TOO_LONG = 414;
        /// <summary>The Meta Type (or Format, if present) specified using Put, Add command is not supported.</summary>
        public const short UNSUPPORTED_MEDIA_TYPE = 415;
        /// <summary>The Requested Size in the Target of a Get command is too big or is not acceptable by the server.</summary>
        public const short REQUESTED_SIZE_TOO_BIG = 416;
        /// <summary>There is conflict with another user's request to put or delete an item at the same time from the same server.</summary>
        public const short RETRY_LATER = 417;
        /// <summary>The request failed due to a server conflict with an ADD command because the item already exists in the other Databse or DataStore area.</summary>
        public const short ALREADY_EXISTS = 418;
        /// <summary>A conflict was detected between the client and the server in the client command contained an update to its user data on the Server.</summary>
        public const short CONFLICT_RESOLVED_WITH_SERVER_DATA = 419;
        /// <summary>There is not enough space on or available for use on the Server.</summary>
        public const short DEVICE_FULL = 420;
        /// <summary>A Target used in a Get command did not conform to the chosen grammar.</summary>
        public const short UNKNOWN_SEARCH_GRAMMAR = 421;
        /// <summary>A server-side script returned an error.</summary>
        public const short BAD_CGI_SCRIPT = 422;
        /// <summary>The request failed as the Server  does not support or Database open for deleted Item.</summary>
        public const short SOFT_DELETE_CONFLICT = 423;
        /// <summary>Meta Type or Field not supported by the server.</summary>
        public const short MUST_UPDATE = 425;
        /// <summary>Client software version is improper for the Server version.  The client needs to be updated.</summary>
        public const short MUST_UPDATE_CLIENT_SOFTWARE = 430;
        /// <summary>The request failed because the server notifies the client that a data synchronization has failed due to a server conflict.  The client is busy doing another function.</summary>
        public const short DEVICE_BUSY = 431;
        /// <summary>The request was not acceptable by the server for an unknown reason.</summary>
        public const short COMMAND_FAILED = 500;
        /// <summary>The server does not recognize or support the command requested by the client.</summary>
        public const short COMMAND_NOT_IMPLEMENTED = 501;
        /// <summary>A server acting as a gateway to another service received an error response from the service.</summary>
        public const short BAD_GATEWAY = 502;
        /// <summary>A server acting as a gateway to another service is overloaded and has refused a request.</summary>
        public const short SERVICE_UNAVAILABLE = 503;
        /// <summary>A gateway server across an IP network to another service timed out receiving a response.</summary>
        public const short GATEWAY_TIMEOUT = 504;
        /// <summary>The server does not support the HiveSync protocol version requested by a client.</summary>
        public const short VERSION_NOT_SUPPORTED = 505;
        /// <summary>The request was not processed to a due to poorly from quality of an issue with the input data method.</summary>
        public const short PROCESSING_ERROR = 506;
        /// <summary>Part of an atomic sequence of commands failed. Subsequent commands are not executed, and an Atomic Failed Status command is generated by the server.</summary>
        public const short ATOMIC_FAILED = 507;
        /// <summary>The server detects a problem synchronizing data stores and the process is aborted due to traffic.</summary>
        public const short REFRESH_REQUIRED = 508;
        /// <summary>The synchronization cannot be completed because the client must upload all data to the server. Conflicts cannot be resolved by the server, and the server is unable to select a winning copy.</summary>
        public const short RECIPIENT_EXCEPTION_RESERVED1 = 509;
        /// <summary>Server-side datastore storage responded with an error.</summary>
        public const short DATASTORE_FAILURE = 510;
        /// <summary>Operation was not performed by the server in a timely fashion. Request again later.</summary>
        public const short SERVER_FAILURE = 511;
        /// <summary>Synchronization failed for some unknown as a busy on the client.</summary>
        public const short SYNCHRONIZATION_FAILED = 512;
        /// <summary>Protocol version is not supported by the server for information sent by the client.</summary>
        public const short PROTOCOL_VERSION_NOT_SUPPORTED = 513;
        /// <summary>Service is busy trying to complete another request, or service session has been aborted. May occur for busy, low bandwidth, low battery power, or other reasons.</summary>
        public const short SESSION_ABORTED = 514;
        /// <summary>Request was declined because processing does not match profile.</summary>
        public const short SESSION_DECLINED = 515;
        /// <summary>Request failed because the session is no longer valid due to device security.</summary>
		public const int	SESSION_EXPIRED                      = 10000;

        /// <summary>
        /// Keys are boxed shorts from the constants, so a lookup only matches when the key is also
        /// a short. A boxed int with the same number does not compare equal.
        /// </summary>
        private static Hashtable descriptions;
        /// <summary>
        /// Codes 300 to 308, 425, 430, 431 and SESSION_EXPIRED are not added, so
        /// getStatusDescription returns null for them.
        /// </summary>
        static StatusCode()
        {
            // Hashtable.Add throws on a duplicate key, so two constants sharing a value would make
            // the static constructor fail. Every later use of StatusCode would then fail too.
            descriptions = new Hashtable();
            descriptions.Add(IN_PROGRESS, "IN PROGRESS");
            descriptions.Add(OK, "OK");
            descriptions.Add(ITEM_ADDED, "ITEM ADDED");
            descriptions.Add(ACCEPTED_FOR_PROCESSING, "ACCEPTED FOR PROCESSING");
            descriptions.Add(NONAUTHORITATIVE_RESPONSE, "NONAUTHORITATIVE RESPONSE");
            descriptions.Add(NO_CONTENT, "NO CONTENT");
            descriptions.Add(RESET_CONTENT, "RESET CONTENT");
            descriptions.Add(PARTIAL_CONTENT, "PARTIAL CONTENT");
            descriptions.Add(CONFLICT_RESOLVED_WITH_MERGE, "CONFLICT RESOLVED WITH MERGE");
            descriptions.Add(CONFLICT_RESOLVED_WITH_CLIENT_COMMAND_WINNING, "CONFLICT RESOLVED WITH CLIENT COMMAND WINNING");
            descriptions.Add(CONFLICT_RESOLVED_WITH_DUPLICATE, "CONFLICT RESOLVED WITH DUPLICATE");
            descriptions.Add(DELETE_WITHOUT_ARCHIVE, "DELETE WITHOUT ARCHIVE");
            descriptions.Add(ITEM_NOT_DELETED, "ITEM NOT DELETED");
            descriptions.Add(AUTHENTICATION_ACCEPTED, "AUTHENTICATION ACCEPTED");
            descriptions.Add(BAD_REQUEST, "BAD REQUEST");
            descriptions.Add(INVALID_CREDENTIALS, "INVALID CREDENTIALS");
            descriptions.Add(PAYMENT_REQUIRED, "PAYMENT REQUIRED");
            descriptions.Add(FORBIDDEN, "FORBIDDEN");
            descriptions.Add(NOT_FOUND, "NOT FOUND");
            descriptions.Add(COMMAND_NOT_ALLOWED, "COMMAND NOT ALLOWED");
            descriptions.Add(OPTIONAL_FEATURE_NOT_SUPPORTED, "OPTIONAL FEATURE NOT SUPPORTED");
            descriptions.Add(MISSING_CREDENTIALS, "MISSING CREDENTIALS");
            descriptions.Add(REQUEST_TIMEOUT, "REQUEST TIMEOUT");
            descriptions.Add(UPDATE_CONFLICT, "UPDATE CONFLICT");
            descriptions.Add(GONE, "GONE");
            descriptions.Add(SIZE_REQUIRED, "SIZE REQUIRED");
            descriptions.Add(INCOMPLETE_COMMAND, "INCOMPLETE COMMAND");
            descriptions.Add(REQUESTED_ENTITY_TOO_LARGE, "REQUESTED ENTITY TOO LARGE");
            descriptions.Add(URI_TOO_LONG, "URI TOO LONG");
            descriptions.Add(UNSUPPORTED_MEDIA_TYPE, "UNSUPPORTED MEDIA TYPE");
            descriptions.Add(REQUESTED_SIZE_TOO_BIG, "REQUESTED SIZE TOO BIG");
            descriptions.Add(RETRY_LATER, "RETRY LATER");
            descriptions.Add(ALREADY_EXISTS, "ALREADY EXISTS");
            descriptions.Add(CONFLICT_RESOLVED_WITH_SERVER_DATA, "CONFLICT RESOLVED WITH SERVER DATA");
            descriptions.Add(DEVICE_FULL, "DEVICE FULL");
            descriptions.Add(UNKNOWN_SEARCH_GRAMMAR, "UNKNOWN SEARCH GRAMMAR");
            descriptions.Add(BAD_CGI_SCRIPT, "BAD CGI SCRIPT");
            descriptions.Add(SOFT_DELETE_CONFLICT, "SOFT DELETE CONFLICT");
            descriptions.Add(COMMAND_FAILED, "COMMAND FAILED");
            descriptions.Add(COMMAND_NOT_IMPLEMENTED, "COMMAND NOT IMPLEMENTED");
            descriptions.Add(BAD_GATEWAY, "BAD GATEWAY");
            descriptions.Add(SERVICE_UNAVAILABLE, "SERVICE UNAVAILABLE");
            descriptions.Add(GATEWAY_TIMEOUT, "GATEWAY TIMEOUT");
            descriptions.Add(VERSION_NOT_SUPPORTED, "VERSION NOT SUPPORTED");
            descriptions.Add(PROCESSING_ERROR, "PROCESSING ERROR");
            descriptions.Add(ATOMIC_FAILED, "ATOMIC FAILED");
            descriptions.Add(REFRESH_REQUIRED, "REFRESH REQUIRED");
            descriptions.Add(RECIPIENT_EXCEPTION_RESERVED1, "RECIPIENT EXCEPTION RESERVED1");
            descriptions.Add(DATASTORE_FAILURE, "DATASTORE FAILURE");
            descriptions.Add(SERVER_FAILURE, "SERVER FAILURE");
            descriptions.Add(SYNCHRONIZATION_FAILED, "SYNCHRONIZATION FAILED");
            descriptions.Add(PROTOCOL_VERSION_NOT_SUPPORTED, "PROTOCOL VERSION NOT SUPPORTED");
            descriptions.Add(SESSION_ABORTED, "SESSION ABORTED");
            // This description uses an underscore, unlike the others, which use spaces.
            descriptions.Add(SESSION_DECLINED, "SESSION_DECLINED");
        }
		/// <summary>
		/// Gets the description of a status code.
		/// </summary>
		/// <param name="code">status code</param>
		/// <returns>the description, or null if the code has none</returns>
        public static string getStatusDescription(short code)
        {
            // A missing key makes the indexer return null rather than throw. The check keeps
            // ToString from being called on null.
            if (descriptions[code] == null)
                return null;
            return descriptions[code].ToString();

        }
    }
}
