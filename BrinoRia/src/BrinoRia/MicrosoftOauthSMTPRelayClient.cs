/*
 * Relays mail to a Microsoft SMTP submission server over a plain TCP connection that is upgraded
 * with STARTTLS and authenticated with an OAuth2 bearer token through XOAUTH2. A caller sets the
 * username and calls SetAccessToken, then Connect, Authenticate and BeginDataRelay in that order.
 * Message bytes go through SendBufferedData, which batches them in a 16 KiB buffer, and CloseData
 * flushes that buffer and ends the message. CloseConnection sends QUIT and also reports any
 * earlier data-write failure, and Close or Dispose releases the streams. Each command writes one
 * line and reads one reply line, whose three-digit code the caller checks by prefix.
 */
using LumiSoft.Net.SMTP.Server;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace BrinoRia
{
    /// <summary>
    /// One instance drives one connection; reader and writer are replaced after STARTTLS, so all
    /// later commands travel through the TLS stream.
    /// </summary>
    class MicrosoftOauthSMTPRelayClient : IDisposable
    {
        /// <summary>
        /// Capacity of buffer2; SendBufferedData writes to the network each time the buffer fills.
        /// </summary>
        public const int BufferSize = 16384; // 16 KiB
        /// <summary>
        /// Used for both hosts; the session starts unencrypted on this port and Connect upgrades it
        /// with STARTTLS.
        /// </summary>
        internal static int SmtpPort = 587;
        internal static string PersonalAccountHost = "smtp-mail.outlook.com";
        internal static string Office365Host = "smtp.office365.com";
        private TcpClient client;
        private NetworkStream networkStream;
        private SslStream sslStream;
        private System.IO.StreamReader reader;
        private System.IO.StreamWriter writer;
        /// <summary>
        /// Set only after the TLS handshake succeeds; FlushBuffer2 and CloseData use it to choose
        /// which stream raw bytes are written to.
        /// </summary>
        private bool useSsl;
        /// <summary>
        /// Once a copy or write fails, SendBufferedData stops queuing, CloseData skips its flush
        /// and CloseConnection returns false even after a good QUIT; nothing in this class clears
        /// it.
        /// </summary>
        private bool dataRelayError;
        private Exception dataRelayException;

        /// <summary>
        /// Count of pending bytes in buffer2, from 0 to BufferSize; it returns to 0 only after a
        /// successful write.
        /// </summary>
        private int buffer2Index;
        private Logger logger = new Logger();
        private string username = "";
        private string accessToken = "";

        private byte[] buffer2 = new byte[BufferSize];
        public MicrosoftOauthSMTPRelayClient()
        {
            logger.SetLogFileName("SMTPRelayClient");
        }
        public void SetMicrosoftUsername(string username)
        {
            this.username = username;
        }
        /// <summary>
        /// Must finish before Authenticate, which sends whatever token is stored; returns true only
        /// when the lookup gave a non-null token.
        /// </summary>
        public async Task<bool> SetAccessToken()
        {
            if (username == null)
            {
                return false;
            }
            accessToken = await MicrosoftAuthorizedUsers.GetToken(username);
            if (accessToken != null)
                return true;

            return false;
        }
        /// <summary>
        /// Returns false at the first step that fails, leaving any opened streams for Close or
        /// Dispose to release.
        /// </summary>
        public bool Connect()
        {
            // Connect to SMTP server... 
            string domainToConnect = null;
            if (username == null || username == string.Empty)
            {
                logger.LogError("Username has not been set. Do not connect to Microsoft SMTP Server.");
                return false;
            }

            if (username.Contains("live.com") || username.Contains("outlook.com") || username.Contains("hotmail.com"))
            {
                logger.LogWarning("Using Personal Account. Connecting to smtp-mail.outlook.com");
                domainToConnect = PersonalAccountHost;
            }
            else
            {
                logger.LogWarning("Using 365 Account. Connecting to smtp.office365.outlook.com");
                domainToConnect = Office365Host;
            }
            try
            {
                // Each send or receive that blocks longer than 120000 ms (two minutes) throws, and
                // the catch blocks in this class turn that into false or an empty reply.
                client = new TcpClient(domainToConnect, SmtpPort) { SendTimeout = 120000, ReceiveTimeout = 120000 };
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                networkStream = client.GetStream();
                reader = new System.IO.StreamReader(networkStream, Encoding.ASCII);
                // AutoFlush puts each command on the socket at once; without it ReadLine would
                // wait for a reply to a command still sitting in the writer.
                writer = new System.IO.StreamWriter(networkStream, Encoding.ASCII) { AutoFlush = true };
                if (!WaitForConnectionResponse())
                {
                    logger.LogWarning("Failed to connect to Microsoft SMTP server " + domainToConnect + ".");
                    return false;
                }
            }
            catch (Exception e)
            {
                logger.LogError("Exception occurred. Failed to connect to Microsoft SMTP server " + domainToConnect);
                logger.LogException(e);
                return false;
            }

            // Only the first line of the EHLO reply is checked; SendHELOCommand reads the rest of a
            // multi-line reply.
            string replyMessage = SendHELOCommand("EHLO localhost");
            if (!replyMessage.StartsWith("250"))
            {
                logger.LogError("Did not receive OK EHLO response");
                logger.LogError("S: [" + replyMessage + "]");
                return false;
            }

            if (!StartTls(domainToConnect))
            {
                logger.LogError("Failed to start TLS connection with Microsoft SMTP server");
                return false;
            }
            // The server's extension list has to be asked for again once TLS is up, so EHLO is
            // repeated over the encrypted stream.
            replyMessage = SendHELOCommand("EHLO localhost");
            if (!replyMessage.StartsWith("250"))
            {
                logger.LogError("Did not receive OK EHLO (TLS) response");
                logger.LogError("S: [" + replyMessage + "]");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Needs Connect to have succeeded, since the AUTH command is only sent after the TLS
        /// upgrade. A final reply starting with 235 means the token was accepted.
        /// </summary>
        public bool Authenticate()
        {
            if (accessToken != null)
            {
                string base64Credentials = Base64Encode($"user={username}\u0001auth=Bearer {this.accessToken}\u0001\u0001");
                // Passing false keeps this command line, which carries the token, out of the log.
                string replyMessage = SendCommand("AUTH XOAUTH2 " + base64Credentials, false);
                // A refused token gets a 334 error challenge; an empty answer brings the final reply.
                if (replyMessage.StartsWith("334"))
                    replyMessage = SendCommand("", true);
                if (!replyMessage.StartsWith("235"))
                {
                    logger.LogError("Did not receive OK AUTH response");
                    logger.LogError("S: [" + replyMessage + "]");
                    return false;
                }

            }
            else
            {
                logger.LogError("user \"" + username + "\"'s access token is null!");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sends MAIL FROM with the username as sender, one RCPT TO per dictionary value's Mailbox
        /// (the keys are not used), then DATA. The first rejected reply returns false and no
        /// further commands are sent; an empty dictionary returns false before anything is sent.
        /// </summary>
        public bool BeginDataRelay(Dictionary<string, SMTP_RcptTo> destinationRcptTos)
        {
            if (destinationRcptTos.Count == 0)
            {
                logger.LogError("Error. No RcpTo addresses specified");
                return false;
            }

            string replyMessage = SendCommand("MAIL FROM:<" + this.username + ">", true);
            if (!replyMessage.StartsWith("250"))
            {
                logger.LogError("Did not receive OK MAIL FROM response");
                logger.LogError("S: [" + replyMessage + "]");
                return false;
            }

            //Run Through rcpTo to locate and make rcpTo commands
            foreach (KeyValuePair<string, SMTP_RcptTo> pair in destinationRcptTos)
            {
                string email = pair.Value.Mailbox;
                replyMessage = SendCommand("RCPT TO:<" + email + ">", true);
                // 251 means the server accepts the recipient and will forward it, so it counts as
                // success like 250.
                if (!replyMessage.StartsWith("250") && !replyMessage.StartsWith("251"))
                {
                    logger.LogError("Did not receive OK RCPT TO response");
                    logger.LogError("S: [" + replyMessage + "]");
                    return false;
                }
            }

            replyMessage = SendCommand("DATA", true);
            // 354 is the normal go-ahead to send message data; 250 is accepted as well.
            if (!replyMessage.StartsWith("354") && !replyMessage.StartsWith("250"))
            {
                logger.LogError("Did not receive OK DATA response");
                logger.LogError("S: [" + replyMessage + "]");
                return false;
            }

            return true;
        }

        /// <summary>
        /// True means both that QUIT got 221 and that no buffered data write failed during the
        /// relay.
        /// </summary>
        public bool CloseConnection()
        {
            string replyMessage = SendCommand("QUIT", true);
            if (!replyMessage.StartsWith("221"))
            {
                logger.LogError("Did not receive OK QUIT response");
                logger.LogError("S: [" + replyMessage + "]");
                return false;
            }

            if (dataRelayError)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads only the first greeting line. 220 is the usual greeting, and the other listed
        /// success codes also pass; a null line means the server closed the connection.
        /// </summary>
        private bool WaitForConnectionResponse()
        {
            string responseMessage = null;

            try
            {
                responseMessage = reader.ReadLine();
                logger.LogWarning("S: " + responseMessage);
            }
            catch (Exception e)
            {
                logger.LogError("Error occurred during reading of server connection response.");
                logger.LogException(e);
                return false;
            }

            if (responseMessage == null)
            {
                logger.LogError("Received no response from Microsoft SMTP server.");
                return false;
            }

            if (!responseMessage.StartsWith("220") &&
                !responseMessage.StartsWith("221") &&
                !responseMessage.StartsWith("235") && !responseMessage.StartsWith("250") &&
                !responseMessage.StartsWith("251") &&
                !responseMessage.StartsWith("354"))
            {
                logger.LogError("Did not receive OK SMTP code upon connection");
                logger.LogError("S: [" + responseMessage + "]");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Discards text the reader has already buffered so it is not taken as this command's
        /// reply, then reads exactly one line. An exception or end of stream yields an empty
        /// string, so a caller's StartsWith check fails instead of throwing.
        /// </summary>
        public string SendCommand(string command, bool logClientCommand = true)
        {
            string replyMessage = null;
            try
            {
                FlushReceiverBuffer();

                if (logClientCommand)
                {
                    logger.LogWarning("C: " + command);
                }

                writer.WriteLine(command);

                replyMessage = reader.ReadLine();
                logger.LogWarning("MS S: " + replyMessage);
            }
            catch (Exception e)
            {
                logger.LogError("Error occurred when reading response of sent command.");
                logger.LogException(e);
                return string.Empty;
            }

            if (replyMessage == null)
            {
                logger.LogWarning("Microsoft SMTP server returned empty response for command [$" + command + "]");
                replyMessage = string.Empty;
            }

            return replyMessage;
        }

        /// <summary>
        /// Returns only the first reply line but reads and drops the continuation lines. The next
        /// command depends on this, since FlushReceiverBuffer drops only what the reader already
        /// holds, not lines still waiting on the socket.
        /// </summary>
        public string SendHELOCommand(string command)
        {
            string replyMessage = null;
            try
            {
                FlushReceiverBuffer();

                logger.LogWarning("C: " + command);
                writer.WriteLine(command);
                logger.LogWarning("Sent command to SMTP server.");
                replyMessage = reader.ReadLine();
                // Reads the continuation lines ("250-") through the last one ("250 "), however
                // many reads they arrive in.
                for (string line = replyMessage; line != null && line.Length > 3 && line[3] == '-'; )
                    line = reader.ReadLine();
                logger.LogWarning("MS S: " + replyMessage);
            }
            catch (Exception e)
            {
                logger.LogError("Error occurred when reading response of sent command.");
                logger.LogException(e);
                return string.Empty;
            }

            if (replyMessage == null)
            {
                logger.LogWarning("Microsoft SMTP server returned empty response for command [$" + command + "]");
                replyMessage = string.Empty;
            }

            return replyMessage;
        }
        /// <summary>
        /// After a 220 reply, wraps the same network stream in an SslStream and performs the
        /// handshake, checking the certificate against hostname. The old reader and writer are
        /// replaced without being closed, because closing them would also close the shared network
        /// stream.
        /// </summary>
        public bool StartTls(string hostname)
        {
            string replyMessage = SendCommand("STARTTLS", true);
            if (!replyMessage.StartsWith("220"))
            {
                logger.LogError("Did not receive OK STARTTLS response");
                logger.LogError("S: [" + replyMessage + "]");
                return false;
            }

            try
            {
                // With leaveInnerStreamOpen false, closing sslStream also closes networkStream.
                sslStream = new SslStream(networkStream, false, ValidateServerCertificate);
                sslStream.AuthenticateAsClient(hostname);
                reader = new System.IO.StreamReader(sslStream, Encoding.ASCII);
                writer = new System.IO.StreamWriter(sslStream, Encoding.ASCII) { AutoFlush = true };
                useSsl = true;
            }
            catch (Exception e)
            {
                logger.LogError("Error occurred with creating TLS session after STARTTLS.");
                logger.LogException(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies count bytes from the start of buffer into buffer2 and writes to the network
        /// whenever buffer2 reaches 16384 bytes. Once an error is flagged, the bytes not yet copied
        /// are dropped without notice, and the caller only learns of it from CloseConnection.
        /// </summary>
        public void SendBufferedData(byte[] buffer, int count)
        {
            int remainingBytes = count;
            int bufferOffset = 0;

            while (remainingBytes > 0)
            {
                if (dataRelayError)
                {
                    break;
                }

                // Example: with 10000 bytes pending, a 10000-byte call copies 6384, flushes, then
                // copies 3616, leaving buffer2Index at 3616.
                int spaceAvailable = BufferSize - buffer2Index;
                int bytesToCopy = Math.Min(remainingBytes, spaceAvailable);

                try
                {
                    Array.Copy(buffer, bufferOffset, buffer2, buffer2Index, bytesToCopy);
                    buffer2Index += bytesToCopy;
                    bufferOffset += bytesToCopy;
                    remainingBytes -= bytesToCopy;

                    if (buffer2Index >= BufferSize)
                    {
                        FlushBuffer2();
                    }
                }
                catch (Exception e)
                {
                    logger.LogError("Error occured during mail data buffering!");
                    // Setting the flag ends the loop on the next pass; a failed copy leaves
                    // remainingBytes unchanged, so without the flag the loop would never end.
                    dataRelayError = true;
                    dataRelayException = e;
                }
            }
        }
        /// <summary>
        /// Sends CRLF, a dot and CRLF. If the data already ends in CRLF, this adds one empty line
        /// before the dot. A reply starting with 250 means the message was accepted.
        /// </summary>
        public bool CloseData()
        {
            // Send the end of data indicator and blank line
            string replyMessage = string.Empty;
            if (!dataRelayError)
            {
                FlushBuffer2();
            }

            try
            {
                if (useSsl)
                {
                    sslStream.Write(Encoding.ASCII.GetBytes("\r\n.\r\n"));
                }
                else
                {
                    networkStream.Write(Encoding.ASCII.GetBytes("\r\n.\r\n"));
                }

                replyMessage = reader.ReadLine();
                if (!replyMessage.StartsWith("250") && !replyMessage.StartsWith("354"))
                {
                    logger.LogError("Did not receive OK DATA (end) response");
                    logger.LogError("S: [" + replyMessage + "]");
                    return false;
                }
            }
            catch (Exception e)
            {
                logger.LogError("Error occurred during closing of data command.");
                logger.LogException(e);
                return false;
            }

            if (replyMessage == null)
            {
                logger.LogWarning("Server returned empty response for closing data");
                replyMessage = string.Empty;
                return false;
            }

            return true;
        }

        /// <summary>
        /// The null-conditional calls let Close run after a partial or failed Connect, or when no
        /// connection was ever opened.
        /// </summary>
        public void Close()
        {
            try
            {
                writer?.Close();

            }
            catch (Exception e)
            {
                logger.LogError("Error occurred when closing write stream");
                logger.LogException(e);
            }

            reader?.Close();
            sslStream?.Close();
            networkStream?.Close();
            client?.Close();
        }

        /// <summary>
        /// Writes the pending bytes to the TLS stream once STARTTLS has succeeded, and to the plain
        /// stream otherwise. If the write fails, the index keeps its count, but the error flag
        /// stops any further flush attempts.
        /// </summary>
        private bool FlushBuffer2()
        {
            try
            {
                if (buffer2Index > 0)
                {
                    if (useSsl)
                    {
                        sslStream.Write(buffer2, 0, buffer2Index);
                    }
                    else
                    {
                        networkStream.Write(buffer2, 0, buffer2Index);
                    }
                    buffer2Index = 0; // Reset buffer index
                }

            }
            catch (Exception e)
            {
                logger.LogError("Failed to write SMTP mail data over network!");
                logger.LogException(e);
                dataRelayError = true;
                dataRelayException = e;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Drops only characters the StreamReader has already read from the stream.
        /// </summary>
        private void FlushReceiverBuffer()
        {
            reader.DiscardBufferedData();
        }

        public void Dispose()
        {
            Close();
        }
        /// <summary>
        /// Encodes as UTF-8, then Base64; any exception, such as a null input, gives an empty
        /// string.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            string encodedtext = string.Empty;
            try
            {
                encodedtext = Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
            }
            catch (Exception)
            {
            }
            return encodedtext;
        }
        /// <summary>
        /// Any policy error, such as a name mismatch or an untrusted chain, makes
        /// AuthenticateAsClient throw, and StartTls turns that into false.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Do not allow this client to communicate with unauthenticated servers.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }

}
