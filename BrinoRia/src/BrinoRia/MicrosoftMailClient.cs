using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Pop3;
using MailKit.Security;
using System.IO;
using System.Text;

namespace BrinoRia
{
    /// <summary>
    /// Wraps one MailKit Pop3Client that is reused across calls, so every command first reconnects
    /// and re-authenticates only if the existing session has dropped. Calls share that session, so
    /// they are not meant to run concurrently on one instance.
    /// </summary>
    internal class MicrosoftMailClient
    {
        /// <summary>
        /// The Pop3Client timeout is in milliseconds: 5 * 60 * 1000 = 300000 ms per network
        /// operation.
        /// </summary>
        private const int DEFAULT_POP3_CONNECTION_TIMEOUT = 5 * 60 * 1000;  // 5 minutes
        /// <summary>
        /// Port 995 is POP3 over TLS from the first byte, which is why the connect call uses
        /// SslOnConnect rather than StartTls.
        /// </summary>
        private const int DEFAULT_POP3_PORT = 995;
        
        private string? _accessToken;
        private Pop3Client _pop3Client;
        private Logger logger = new Logger();

        public MicrosoftMailClient()
        {
            _pop3Client = new Pop3Client();
            // Set before any Connect call so that connecting and every later command share the
            // same limit.
            _pop3Client.Timeout = DEFAULT_POP3_CONNECTION_TIMEOUT;
            logger.SetLogFileName("libMsMailClient");
        }

        /// <summary>
        /// Parse a "STAT" command and sent to Microsoft's POP3 server 
        /// </summary>
        /// <returns>A Tuple containing a bool for success, an int for the message count, and long for total mailbox size</returns>
        public async Task<(bool, int, long)> STAT(string username)
        {
            bool status = false;
            int count = 0;
            long totalSize = 0;

            // Every public command goes through ConnectExchange, so a caller never has to connect
            // or sign in first. A false status here means no command was sent.
            status = await ConnectExchange(username);
            if (status)
            {
                try
                {
                    count = _pop3Client.GetMessageCount();
                    // Sizes are summed into a long seeded with 0L, so a large mailbox cannot
                    // overflow an int. For example, sizes 1200, 800 and 3000 give 5000. An empty
                    // mailbox yields 0.
                    totalSize = _pop3Client.GetMessageSizes().Aggregate(0L, (sum, value) => sum += value);
                }
                catch (Exception e)
                {
                    logger.LogException(e);
                    status = false;
                }
            }
            else
            {
                logger.LogError($"Failed to connect to Microsoft's mail server for STAT command. (user: {username})");
            }
            // Logged on both success and failure; the leading flag shows which, and count and size
            // stay 0 on failure.
            logger.LogInformation($"[{status}] Retrieved {count} messages. Total {totalSize} bytes. (user: {username})");
            return (status, count, totalSize);
        }

        /// <summary>
        /// Parse for a "LIST" command and send to Microsoft's POP3 server
        /// </summary>
        /// <returns>A Tuple containing a bool for success, the message count, the total size and a Dictionary containing each message, where the key is the message number and value is total size in bytes</returns>
        public async Task<(bool, int, long, Dictionary<int, long>)> LIST(string username)
        {
            bool status = false;
            int count = 0;
            long totalSize = 0;
            Dictionary<int, long> messages = new Dictionary<int, long>();

            status = await ConnectExchange(username);
            if (status)
            {
                try
                {
                    count = _pop3Client.GetMessageCount();
                    // Message numbers here are zero-based indexes as MailKit uses them, not the
                    // one-based numbers of the POP3 protocol.
                    for (int i = 0; i < _pop3Client.Count; ++i)
                    {
                        // The size is taken from the length of the downloaded stream, which means
                        // every message is fully fetched just to measure it.
                        long size = _pop3Client.GetStream(i).Length;
                        totalSize += size;
                        messages.Add(i, size);
                    }
                }
                catch (Exception e)
                {
                    logger.LogException(e);
                    status = false;
                }
            }
            else
            {
                logger.LogError($"Failed to connect to Microsoft's mail server for LIST command. (user: {username})");
            }
            // On failure partway through the loop, the dictionary holds only the messages read
            // before the exception, while count may already be set.
            return (status, count, totalSize, messages);
        }

        /// <summary>
        /// Parse for a "LIST" command for a single message and send to Microsoft's POP3 server
        /// </summary>
        /// <param name="messageId">Message number to send a LIST command for</param>
        /// <returns></returns>
        public async Task<(bool, long)> LISTSingleMail(int messageId, string username)
        {
            bool status = false;
            long size = 0;

            status = await ConnectExchange(username);
            if (status)
            {
                try
                {
                    // The length of the fetched stream is used here, so this downloads the whole
                    // message.
                    size = _pop3Client.GetStream(messageId).Length;
                }
                catch (Exception e)
                {
                    logger.LogError($"Failed to get LIST data for message {messageId}. (user: {username})");
                    logger.LogException(e);
                    status = false;
                }
            }
            else
            {
                logger.LogError($"Failed to connect to Microsoft's mail server for LIST command for message {messageId}. (user: {username})");
            }
            logger.LogInformation($"[{status}] Retrieved {size} bytes for message {messageId}. (user: {username})");
            return (status, size);
        }

        /// <summary>
        /// Parse for a "UIDL" command and send to Microsoft's POP3 server
        /// </summary>
        /// <returns>A Tuple containing a Dictionary containing each message, where the key is the message number and value is unique identifer</returns>
        public async Task<(bool, int, long, Dictionary<int, string>)> UIDL(string username)
        {
            bool status = false;
            int count = 0;
            long size = 0;
            Dictionary<int, string> uids = new Dictionary<int, string>();     // <message-number, uid>

            status = await ConnectExchange(username);
            if (status)
            {
                try
                {
                    // UIDs are read first, and the key of each entry is the same zero-based index
                    // used by the other commands.
                    var messageUids = _pop3Client.GetMessageUids();
                    count = _pop3Client.GetMessageCount();
                    size = _pop3Client.GetMessageSizes().Sum(s => (long)s);
                    for (int i = 0; i < messageUids.Count; i++)
                    {
                        string uid = messageUids[i];
                        uids.Add(i, uid);
                    }
                }
                catch (Exception e)
                {
                    logger.LogError($"Failed to get UIDL data. (user: {username})");
                    logger.LogException(e);
                    status = false;
                }
            }
            else
            {
                logger.LogError($"Failed to connect to Microsoft's mail server for UIDL. (user: {username})");
            }
            logger.LogInformation($"[{status}] Retrieved UIDLs for {count} messages. (user: {username})");
            return (status, count, size, uids);
        }

        /// <summary>
        /// Parse for a "UIDL" command for a single message and send to Microsoft's POP3 server
        /// </summary>
        /// <param name="messageId">Message number to send a UIDL command for</param>
        /// <returns></returns>
        public async Task<(bool, string)> UIDLSingleMail(int messageId, string username)
        {
            bool status = false;
            string? uid = null;

            status = await ConnectExchange(username);
            if (status)
            {
                try
                {
                    uid = _pop3Client.GetMessageUid(messageId);
                }
                catch (Exception e)
                {
                    logger.LogError($"Failed to get UIDL for mesage {messageId}. (user: {username})");
                    logger.LogException(e);
                    status = false;
                }
            }
            else
            {
                logger.LogError($"Failed to connect to Microsoft's mail server for UIDL command for message {messageId}. (user: {username})");
            }
            logger.LogInformation($"[{status}] Retrieved UIDL {uid} for message {messageId}. (user: {username})");
            // The result can be null when status is false; the null-forgiving operator only
            // silences the compiler.
            return (status, uid!);
        }

        /// <summary>
        /// Parse for an "RETR" command and send to Microsoft's POP3 server
        /// </summary>
        /// <param name="messageId">Message number to RETR</param>
        /// <returns>A Tuple containing a bool for success, the stream of the message, and the total size of the message in bytes</returns>
        public async Task<(bool, Stream?, long)> RETR(int messageId, string userName)
        {
            bool status = false;
            Stream? stream = null;
            long size = 0;

            status = await ConnectExchange(userName);
            if (status)
            {
                try
                {
                    // The caller receives the stream; on failure it may still be returned
                    // alongside a false status.
                    stream = _pop3Client.GetStream(messageId);
                    size = stream.Length;
                    _pop3Client.GetMessageSize(messageId);
                }
                catch (Exception e)
                {
                    logger.LogError($"Failed to get RETR data for message {messageId}. (user: {userName})");
                    logger.LogException(e);
                    status = false;
                }
            }
            else
            {
                logger.LogError($"Failed to connect to Microsoft's mail server for RETR command. (user: {userName})");
            }
            logger.LogInformation($"[{status}] Retrieved {size} bytes of stream data for messgae {messageId}. (user: {userName}");
            return (status, stream, size);
        }

        /// <summary>
        /// Parse for a "DELE" command and send to Microsoft's POP3 server
        /// </summary>
        /// <param name="messageId">Message number to DELE</param>
        /// <returns>A bool that indicates whether or not the DELE command succeeded</returns>
        public async Task<bool> DELE(int messageId, string userName)
        {
            bool status = await ConnectExchange(userName);
            if (status)
            {
                try
                {
                    _pop3Client.DeleteMessage(messageId);
                }
                catch (Exception e)
                {
                    logger.LogError($"Failed to send DELETE for message {messageId}. (user: {userName})");
                    logger.LogException(e);
                    status = false;
                }
            }
            else
            {
                logger.LogError($"Failed to connect to Microsoft's mail server for DELE command. (user: {userName})");
            }
            // Logged regardless of outcome; the bracketed flag tells whether the deletion actually
            // happened.
            logger.LogInformation($"[{status}] Deleted message {messageId} from mailbox successfully. (user: {userName})");
            return status;
        }

        /// <summary>
        /// TOP command for ALMERIX
        /// </summary>
        public async Task<(bool, Stream?)> TOP(int messageId, string userName)
        {
            bool status = false;
            string headerContents = "";
            MemoryStream stream = new MemoryStream();
            // The writer is never disposed, because disposing it would close the MemoryStream
            // handed back to the caller. It writes UTF-8 without a byte order mark.
            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));

            status = await ConnectExchange(userName);
            if (status)
            {
                try
                {
                    var list = _pop3Client.GetMessageHeaders(messageId);
                    foreach (var header in list)
                    {
                        Console.WriteLine(header);
                        // Each header is written as one line with CRLF endings, matching how mail
                        // headers are laid out on the wire.
                        headerContents += $"{header}\r\n";
                    }
                    writer.Write(headerContents);
                    writer.Flush();
                    // The position must be rewound after writing, or the caller would read from
                    // the end and get nothing.
                    stream.Position = 0; // reset readback to beginning
                }
                catch (Exception e)
                {
                    logger.LogException(e);
                    status = false;
                }
            }
            else
            {
                logger.LogError($"Failed to connect to Microsoft's mail server for TOP command.  (user: {userName})");
            }

            return (status, stream);
        }

        /// <summary>
        /// Parse for a "QUIT" command and send to Microsoft's POP3 server
        /// </summary>
        /// <returns>Returns a bool that indicates if the QUIT operation succeeded</returns>
        public bool QUIT()
        {
            // With no open connection there is nothing to quit, and this reports false without
            // sending anything.
            if (!_pop3Client.IsConnected)
            {
                return false;
            }

            try
            {
                // Passing true sends QUIT, so messages marked by DELE are removed by the server
                // only at this point.
                _pop3Client.Disconnect(true);
            }
            catch (Exception e)
            {
                logger.LogException("Failed to send QUIT command to disconnect from POP3 server");
                logger.LogException(e);
                return false;
            }

            logger.LogInformation("Successfully sent QUIT command to disconnect from MS server.");
            return true;
        }

        /// <summary>
        /// Connect to Exchange POP3 server and authenticate, logging if any errors occur
        /// </summary>
        /// <returns>True if connection succeeded</returns>
        private async Task<bool> ConnectExchange(string username)
        {
            // Connection must come before authentication. Each step returns early if the session
            // already exists, so repeated commands reuse it.
            if (!ConnectPOP3Server(username))
            {
                logger.LogError($"Failed to connect to POP3 server. (user: {username})");
                return false;
            }

            if (!await AuthenticatePOP3Server(username))
            {
                logger.LogError($"Failed to authenticate to POP3 server. (user: {username})");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Connect to the POP3 server
        /// </summary>
        /// <returns>A bool that indicates whether or not a connection to the server was successful</returns>
        private bool ConnectPOP3Server(string username)
        {
            if (_pop3Client.IsConnected)
            {
                return true;
            }

            string? hostname = "outlook.office365.com";
            // The host is a fixed literal, so this test always passes and the else branch is never
            // reached.
            if (hostname?.Length != 0 || hostname != null)
            {
                try
                {
                    // Connect throws on failure; the IsConnected check below is an extra guard for
                    // the case where it returns without an open connection.
                    _pop3Client.Connect(hostname, DEFAULT_POP3_PORT, SecureSocketOptions.SslOnConnect);

                    if (!_pop3Client.IsConnected)
                    {
                        logger.LogError($"Could not connect to {hostname}. (user: {username})");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    logger.LogError($"Error occurred while connecting to {hostname}. (user: {username})");
                    logger.LogException(e);
                    return false;
                }
            }
            else
            {
                logger.LogError($"The mailserver hostname has not been set! (user: {username})");
            }

            return true;
        }

        /// <summary>
        /// Authenticate to Exchange POP3 using OAUTH2
        /// </summary>
        /// <returns>False if access token can't be retrieved and authentication fails, true otherwise</returns>
        private async Task<bool> AuthenticatePOP3Server(string username)
        {
            // An already authenticated session skips token retrieval entirely, so a token is
            // fetched only for a new connection.
            if (_pop3Client.IsAuthenticated)
            {
                return true;
            }

            if (username == null)
            {
                logger.LogError("username is null");
                return false;
            }

            _accessToken = await MicrosoftPOP3Users.GetToken(username);

            SaslMechanismOAuth2 mechanism;
            try
            {
                // A failure to build the mechanism is treated as a missing token, for example when
                // the token comes back null.
                mechanism = new SaslMechanismOAuth2(username, _accessToken);
            }
            catch (Exception)
            {
                logger.LogError($"Failed to retrieve access token. (user: {username})");
                return false;
            }

            try
            {
                _pop3Client.Authenticate(mechanism);
                if (!_pop3Client.IsAuthenticated)
                {
                    logger.LogError($"Failed to authenticate with POP3 server. (user: {username})");
                    return false;
                }
            }
            catch (AuthenticationException e)
            {
                logger.LogError($"Failed to authenticate with POP3 server. (user: {username})");
                logger.LogException(e);
                logger.LogInformation($"Refreshing access token for user {username}");
                _accessToken = await MicrosoftPOP3Users.RefreshToken(username);
                // There is exactly one retry with the refreshed token, so a token that is still
                // rejected fails instead of looping.
                mechanism = new SaslMechanismOAuth2(username, _accessToken);

                // Try authenticating one last time
                try
                {
                    _pop3Client.Authenticate(mechanism);
                    if (!_pop3Client.IsAuthenticated)
                    {
                        logger.LogError($"Failed to authenticate with POP3 server after refreshing access token. (user: {username})");
                        return false;
                    }
                }
                catch (Exception e2)
                {
                    logger.LogError($"Failed to authenticate with POP3 server after refreshing access token. (user: {username})");
                    logger.LogException(e2);
                    return false;
                }
            }
            catch (Exception e)
            {
                logger.LogError($"Failed to authenticate with POP3 server. (user: {username})");
                logger.LogException(e);
                return false;
            }

            return true;
        }
    }
}
