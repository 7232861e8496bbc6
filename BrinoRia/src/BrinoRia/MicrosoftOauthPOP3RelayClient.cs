using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Pop3;
using MailKit.Security;

namespace BrinoRia;
internal class MicrosoftOauthPOP3RelayClient
{
    private const int DEFAULT_POP3_CONNECTION_TIMEOUT = 300000;
    internal static int DEFAULT_POP3_PORT = 995;
    internal static string POP3_HOST = "outlook.office365.com";
    private Logger logger = new Logger();
    private Pop3Client _pop3Client;
    private string? _accessToken;

    public MicrosoftOauthPOP3RelayClient()
    {
        _pop3Client = new Pop3Client();
        // The timeout is in milliseconds: 300000 ms is 5 minutes per network operation.
        _pop3Client.Timeout = DEFAULT_POP3_CONNECTION_TIMEOUT;
        logger.SetLogFileName("libMsMailClient");
    }

    /// <summary>
    /// Send the mailbox STATUS request to Microsoft's mail server
    /// </summary>
    /// <param name="username"></param>
    /// <returns>{0} add message count an {1) for the total size of the mailbox in bytes</returns>
    public async Task<(bool, int, long)> STAT(string username)
    {
        bool success = false;
        int count = 0;
        long totalSize = 0;
        success = await ConnectExchange(username);
        if(success)
        {
            try
            {
                // Count and sizes are read from the same authenticated session; an empty mailbox
                // gives 0 and 0.
                count = _pop3Client.GetMessageCount();
                // Summed into a long seed (0L) so mailboxes larger than int.MaxValue bytes do not
                // overflow.
                totalSize = _pop3Client.GetMessageSizes()
                    .Aggregate(0L, (sum, value) => sum += value);

            }
            catch (Exception e)
            {
                logger.LogException(e);
                success = false;
            }
        }
        else
        {
            logger.LogError("Failed to connect to Microsoft's mail server for STAT command. (user: " + username + ")");
        }
        
        logger.LogInformation($"[{success}] Retrieved {count} messages. Total {totalSize} bytes. (user: {username})");
        return (success, count, totalSize);
    }

    /// <summary>
    /// Send the LIST command to list message sizes
    /// </summary>
    /// <returns>Tuple containing the success flag, total number of messages, total size of messages, and a dictionary containing the message sizes</returns>
    public async Task<(bool,int, long, Dictionary<int,long>)> LIST(string username)
    {
        bool success = false;
        int count = 0;
        long totalSize = 0;
        Dictionary<int, long> messages = new Dictionary<int, long>();
        
        success = await ConnectExchange(username);
        if (success)
        {
            try
            {
                count = _pop3Client.GetMessageCount();
                // Loops over Count rather than the count fetched above; both describe the same
                // connected session.
                for (int index=0;index<_pop3Client.Count; index++)
                {
                    // Size comes from the length of the downloaded stream, not from the server's
                    // size list, so each entry costs a full message download. Keys are zero-based
                    // indexes.
                    long length = _pop3Client.GetStream(index).Length;
                    totalSize += length;
                    messages.Add(index, length);
                }
            }
            catch(Exception e)
            {
                logger.LogException(e);
                success = false;
            }
        }
        else
        {
            logger.LogError("Failed to connect to Microsoft's mail server for LIST command. (user: " + username + ")");
        }

        return (success, count, totalSize, messages);
    }

    /// <summary>
    /// Send the LIST command to get the size of a single message
    /// </summary>
    /// <returns>Tuple containing the success flag and the size of the message</returns>
    public async Task<(bool success, long size)> LISTSingleMail(int messageId, string username)
    {
        bool success = false;
        long size = 0;

        success = await ConnectExchange(username);
        if (success)
        {
            try
            {
                size = _pop3Client.GetStream(messageId).Length;
            }
            catch (Exception e)
            {
                logger.LogError($"Failed to get LIST data for message {messageId}. (user: {username})");
                logger.LogException(e);
                success = false;
            }
        }
        else
        {
            logger.LogError($"Failed to connect to Microsoft's mail server for LIST command for message {messageId}. (user: {username})");
        }
        logger.LogInformation($"[{success}] Retrieved {size} bytes for message {messageId}. (user: {username})");
        return (success, size);
    }


    /// <summary>
    /// Send the UIDL command to Microsoft's mail server
    /// </summary>
    /// <returns>tuple containing the success flag, the number of messages, the total size and a dictionary containing the message indexes and their unique IDs</returns>
    public async Task<(bool success, int count, long size, Dictionary<int, string> uids)> UIDL(string username)
    {
        bool success = false;
        int count = 0;
        long size = 0;
        Dictionary<int, string> uids = new Dictionary<int, string>();

        success = await ConnectExchange(username);
        if (success)
        {
            try
            {
                // Keys in the returned map are zero-based positions in this list, not POP3's
                // one-based message numbers.
                IList<string> list = _pop3Client.GetMessageUids();
                count = _pop3Client.GetMessageCount();
                // Summed as long, as in STAT, so a mailbox above int.MaxValue bytes does not overflow.
                size = _pop3Client.GetMessageSizes().Sum(s => (long)s);
                for (int index = 0; index < list.Count; index ++)
                {
                    string uid = list[index];
                    uids.Add(index, uid);
                }
            }
            catch(Exception e)
            {
                logger.LogError("Failed to get UIDL data. (user: " + username + ")");
                logger.LogException(e);
                success= false;
            }
        }
        else
        {
            logger.LogError("Failed to connect to Microsoft's mail server for UIDL. (user: " + username + ")");
        }
        logger.LogInformation($"[{success}] Retrieved UIDLs for {count} messages. (user: {username})");
        return (success, count, size, uids);
    }

    /// <summary>
    /// Send the UIDL command to Microsoft's mail server for a single message
    /// </summary>
    /// <returns>tuple containing the success flag and the unique ID of the message</returns>
    public async Task<(bool success, string? uid)> UIDLSingleMail(int messageId, string username)
    {
        bool success = false;
        string? uid = null;

        success = await ConnectExchange(username);
        if (success)
        {
            try
            {
                uid = _pop3Client.GetMessageUid(messageId);
            }
            catch (Exception e)
            {
                logger.LogError($"Failed to get UIDL for mesage {messageId}. (user: {username})");
                logger.LogException(e);
                success = false;
            }
        }
        else
        {
            logger.LogError($"Failed to connect to Microsoft's mail server for UIDL command for message {messageId}. (user: {username})");
        }
        logger.LogInformation($"[{success}] Retrieved UIDL {uid} for message {messageId}. (user: {username})");

        return (success, uid);
    }

    /// <summary>
    /// Send the RETR command to Microsoft's mail server
    /// </summary>
    /// <param name="messageId">The ID of the mail message to retrieve</param>
    /// <returns>Tuple containingthe message data and the size of the message</returns>
    public async Task<(bool success, Stream? stream, long size)> RETR(int messageId, string userName)
    {
        bool success = false;
        Stream? stream = null;
        long size = 0;

        success = await ConnectExchange(userName);
        if (success)
        {
            try
            {
                // The returned stream belongs to the caller, who must dispose it. It is null when
                // the connection or download fails.
                stream = _pop3Client.GetStream(messageId);
                size = stream.Length;
                // Asks the server for the message size separately; the result is not used, and
                // size comes from the stream length above.
                _pop3Client.GetMessageSize(messageId);
            }
            catch (Exception e)
            {
                logger.LogError($"Failed to get RETR data for message {messageId}. (user: {userName})");
                logger.LogException(e);
                success = false;
            }
        }
        else
        {
            logger.LogError("Failed to connect to Microsoft's mail server for RETR command. (user: " + userName + ")");
        }

        logger.LogInformation($"[{success}] Retrieved {size} bytes of stream data for messgae {messageId}. (user: {userName}");
        return (success, stream, size);
    }

    
    /// <summary>
    /// Send the DELETE command to Microsoft's mail server to mark a message as deleted
    /// </summary>
    /// <param name="messageId">The ID of the message to delete from the user's mailbox</param>
    /// <returns></returns>
    public async Task<bool> DELE(int messageId, string userName)
    {
        bool success = await ConnectExchange(userName);
        if(success)
        {
            try
            {
                // The server only marks the message; POP3 removes it when the session ends with
                // QUIT, which Disconnect(true) sends.
                _pop3Client.DeleteMessage(messageId);
            }
            catch (Exception e)
            {
                logger.LogError($"Failed to send DELETE for message {messageId}. (user: {userName})");
                logger.LogException(e);
                success = false;
            }
        }
        else
        {
            logger.LogError("Failed to connect to Microsoft's mail server for DELE command. (user: " + userName + ")");
        }

        // Logged whatever the outcome; the bracketed flag shows whether the delete actually
        // worked.
        logger.LogInformation($"[{success}] Deleted message {messageId} from mailbox successfully. (user: {userName})");
        return success;
    }

    /// <summary>
    /// Send the TOP command to Microsoft's mail server to get the Top n lines of a message
    /// </summary>
    /// <param name="messageId">The ID of the message to for which to get the header and the top lines</param>
    /// <returns>The message containing the message header</returns>
    public async Task<(bool success, Stream? stream)> TOP(int messageId, string userName)
    {
        bool success = false;
        string headerContents = "";
        MemoryStream stream = new MemoryStream();
        // The writer is neither disposed nor closed, because disposing it would also close the
        // stream handed back to the caller. It writes UTF-8 without a byte order mark.
        StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
        success = await ConnectExchange(userName);
        if (success)
        {
            try
            {
                foreach(MimeKit.Header header in _pop3Client.GetMessageHeaders(messageId))
                {
                    Console.WriteLine(header);
                    // Headers are joined with CRLF to match mail line endings; the text is built
                    // in memory before it is written.
                    headerContents += header + "\r\n";
                }
                writer.Write(headerContents);
                writer.Flush();
                // Rewinds so the caller reads from the start. On failure the caller still gets
                // this stream, possibly empty, with success false.
                stream.Position = 0;
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                success = false;
            }
        }
        else
        {
            logger.LogError("Failed to connect to Microsoft's mail server for TOP command.  (user: " + userName + ")");
        }

        // The stream is returned even when success is false, so callers must check the flag.
        return (success, stream);
    }

    /// <summary>
    /// Send the QUIT command to Microsoft's mail server to close the connection.
    /// </summary>
    public bool QUIT()
    {
        bool success = false;
        // Returns false when there is no connection, so callers cannot tell "already closed" apart
        // from "failed to close".
        if(!_pop3Client.IsConnected)
        {
            // not connected to begin with
            return false;
        }
        try
        {
            // Passing true sends QUIT before closing, which commits any pending deletions.
            // Afterwards the next command reconnects and signs in again.
            _pop3Client.Disconnect(true);
            success = true;
        }
        catch (Exception e)
        {
            logger.LogException("Failed to send QUIT command to disconnect from POP3 server");
            logger.LogException(e);
            return false;
        }
        logger.LogInformation($"Successfully sent QUIT command to disconnect from MS server.");
        return success;
    }

    private async Task<bool> ConnectExchange(string username)
    {
        // Every public command goes through here, so each one connects and signs in on demand and
        // does nothing more once the session is up.
        if (!ConnectPOP3Server(username))
        {
            logger.LogError("Failed to connect to POP3 server. (user: " + username + ")");
            return false;
        }

        if (!(await AuthenticatePOP3Server(username)))
        {
            logger.LogError("Failed to authenticate to POP3 server. (user: " + username + ")");
            return false;
        }

        return true;
    }
    private bool ConnectPOP3Server(string username)
    {
        // The connection is kept across calls, so each command reuses the session opened by the
        // first one.
        if (_pop3Client.IsConnected)
        {
            return true;
        }

        string? mailServer = POP3_HOST;
        // With an empty host the else branch only logs, and the method still returns true without
        // a connection.
        if (mailServer is not null && mailServer != "")
        {
            try
            {
                // Implicit TLS, as on port 995 (Auto would pick it only for port 995).
                _pop3Client.Connect(mailServer, DEFAULT_POP3_PORT, SecureSocketOptions.SslOnConnect);
                if (!_pop3Client.IsConnected)
                {
                    logger.LogError($"Could not connect to {mailServer}. (user: {username})");
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Error occurred while connecting to {mailServer}. (user: {username})");
                logger.LogException(ex);
                return false;
            }
        }
        else
        {
            logger.LogError("The mailserver hostname has not been set! (user: " + username + ")");
        }
        return true;
    }

    private async Task<bool> AuthenticatePOP3Server(string username)
    {
        if(_pop3Client.IsAuthenticated)
        {
            return true;
        }

        if (username is null)
        {
            logger.LogError("username is null");
            return false;
        }

        // A fresh token is fetched on every sign-in, since authentication is skipped above once
        // the session is already authenticated.
        _accessToken = await MicrosoftAuthorizedUsers.GetToken(username);

        SaslMechanismOAuth2 saslMechanism;
        try
        {
            // A failure building the mechanism is reported as a token problem, on the assumption
            // that a missing or invalid token is what makes the constructor throw.
            saslMechanism = new SaslMechanismOAuth2(username, _accessToken);
        }
        catch (Exception)
        {
            logger.LogError("Failed to retrieve access token. (user: " + username + ")");
            return false;
        }

        try
        {
            _pop3Client.Authenticate(saslMechanism);
            if (!_pop3Client.IsAuthenticated)
            {
                logger.LogError("Failed to authenticate with POP3 server. (user: " + username + ")");
                return false;
            }
        }
        catch(AuthenticationException e)
        {
            logger.LogError("Failed to authenticate with POP3 server. (user: " + username + ")");
            logger.LogException(e);
            logger.LogInformation("Refreshing access token for user " + username);

            // The token is renewed only once per sign-in attempt; a second rejection ends the
            // attempt with false and no further renewal.
            _accessToken = await MicrosoftAuthorizedUsers.RefreshToken(username);
            saslMechanism = new SaslMechanismOAuth2(username, _accessToken);

            try
            {
                _pop3Client.Authenticate(saslMechanism);
                if (!_pop3Client.IsAuthenticated)
                {
                    logger.LogError("Failed to authenticate with POP3 server after refreshing access token. (user: " + username + ")");
                    return false;
                }
            }
            catch(Exception e2)
            {
                logger.LogError("Failed to authenticate with POP3 server after refreshing access token. (user: " + username + ")");
                logger.LogException(e2);
                return false;
            }
            
        }
        catch(Exception e)
        {
            logger.LogError("Failed to authenticate with POP3 server. (user: " + username + ")");
            logger.LogException(e);
            return false;
        }
        return true;
    }
}
