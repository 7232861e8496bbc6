/*
 * Runs a local SMTP and POP3 server pair that lets printers send and fetch mail through Microsoft
 * 365 under a signed-in user. Configure or the properties set the address, ports, security modes
 * and certificate; StartServer then binds and starts POP3 first and SMTP second, returning a
 * ServerResult and stopping POP3 again if SMTP cannot start. Each new session is checked with an
 * SNMP manufacturer query against the remote address and refused if no accepted marker turns up,
 * and sign-in is passed to the static AuthenticateClientHandler. POP3 commands are answered
 * through a relay client cached in the session's tags, while SMTP message bytes are dot-stuffed
 * and streamed to a relay client held in the tags until storing completes or is cancelled.
 */
using LumiSoft.Net.SMTP.Server;
using LumiSoft.Net.POP3.Server;
using LumiSoft.Net.TCP;
using System;
using System.IO;
using System.Net;
using BrinoRia.Enums;
using System.Net.Sockets;
using LumiSoft.Net.AUTH;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using BrinoRia.Interfaces;
using MimeKit.Utils;
using MimeKit;
using System.Collections.Generic;
using LumiSoft.Net;

namespace BrinoRia
{
    public class MailServer : IMailServer
    {
        /// <summary>
        /// Either a literal IPv4/IPv6 address or a host name; StartServer decides which with
        /// IsIPAddress and resolves host names through DNS.
        /// </summary>
        private string _serverAddress;
        /// <summary>
        /// A port of 0 disables that protocol in StartServer; if both ports are 0 nothing starts.
        /// </summary>
        private int _pop3Port;
        /// <summary>
        /// Cast straight to the library's SslMode when binding, so the enum values other than None
        /// must line up with SslMode's numbering.
        /// </summary>
        private MailServerSecurityMode _pop3Mode;
        private int _smtpPort;
        private MailServerSecurityMode _smtpMode;
        /// <summary>
        /// With no path, RetrieveTLSCertificate generates a self-signed certificate; with a path
        /// but no password, the file is loaded without one.
        /// </summary>
        private string _certificatePath = null;
        private string _certificatePass = null;
        public string IpAddress { get { return _serverAddress; } set { _serverAddress = value; } }
        /// <summary>
        /// Reads and writes the POP3 port only; the SMTP port can be set only through Configure.
        /// </summary>
        public int Port { get { return _pop3Port; } set { _pop3Port = value; } }
        /// <summary>
        /// Reads and writes the POP3 security mode only; the SMTP mode is set through Configure.
        /// </summary>
        public MailServerSecurityMode SecurityMode { get { return _pop3Mode; } set { _pop3Mode = value; } }

        public string CertificatePath { get { return _certificatePath; } set { _certificatePath = value; } }
        public string CertificatePassword { get { return _certificatePass; } set { _certificatePass = value; } }
        private SMTP_Server _smtpServer = null;
        private POP3_Server _pop3Server = null;
        private bool _initialized = false;

        private IPBindInfo _pop3BindInfo = null;
        private IPBindInfo _smtpBindInfo = null;
        /// <summary>
        /// Delegate to handle user authentication.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public delegate bool AuthenticateClientDelegate(string username, string password);

        /// <summary>
        /// Handler to route authentication requests to.  
        /// </summary>
        public static AuthenticateClientDelegate AuthenticateClientHandler = null;

        /// <summary>
        /// Static, so every instance and all of the static session handlers write to the same
        /// logger.
        /// </summary>
        private static Logger _logger = new Logger("libMailServer");

        /// <summary>
        /// Constructors
        /// </summary>
        public MailServer()
        {
            //Create new servers
            _pop3Server = new POP3_Server();
            _smtpServer = new SMTP_Server();

            //Setup SMTP server

            _smtpServer.MaxConnections = 25;

            // Insert into SMTP Greeting Line
            _smtpServer.GreetingText = "Jalrovik Exchange Online Connector Utility Simple Mail Transfer Service Ready.";

            // The flag starts false on each new instance, so the handlers are attached exactly
            // once per constructed server; they are static and keep no per-instance state.
            if (!_initialized)
            {
                _initialized = true;
                _pop3Server.SessionCreated += new EventHandler<TCP_ServerSessionEventArgs<POP3_Session>>(Pop3Server_SessionCreated);

                _smtpServer.SessionCreated += new EventHandler<TCP_ServerSessionEventArgs<SMTP_Session>>(SmtpServer_SessionCreated);
            }
        }

        /// <summary>
        /// Only stores values; nothing is bound or validated until StartServer, and calling it
        /// while the servers run has no effect on the live bindings.
        /// </summary>
        public void Configure(string ipAddress, int popPort, int smtpPort, MailServerSecurityMode popMode, MailServerSecurityMode smtpMode, string certificatePath, string certificatePassword)
        {
            _serverAddress = ipAddress;
            _pop3Port = popPort;
            _pop3Mode = popMode;

            _smtpPort = smtpPort;
            _smtpMode = smtpMode;

            _certificatePath = certificatePath;
            _certificatePass = certificatePassword;
        }

        /// <summary>
        /// Returns the first failure it hits; POP3 is attempted before SMTP, so a POP3 error
        /// returns without touching SMTP, and an SMTP error stops a POP3 server that already
        /// started, leaving neither running.
        /// </summary>
        public ServerResult StartServer()
        {
            bool resolveAddress = false;

            // The local machine name is passed as the host name of every binding, whatever address
            // is being bound.
            string hostName = Dns.GetHostName(); // Retrive the Name of HOST
            IPAddress[] resolved = null;

            // A single non-zero port is enough to proceed; the other protocol is skipped.
            if (_smtpPort == 0 && _pop3Port == 0)
            {
                _logger.LogWarning("Servers have not been configured!");
                return ServerResult.NotConfigured;
            }

            // Anything that fails the regex check is treated as a host name, including short IPv6
            // forms such as "::1", which then go through DNS resolution.
            if (!IsIPAddress(_serverAddress))
            {
                resolveAddress = true;
                try
                {
                    // Every resolved address gets its own binding, so a name that resolves to one
                    // IPv4 and one IPv6 address produces two listening endpoints per protocol.
                    resolved = Dns.GetHostAddresses(_serverAddress);
                }
                catch(Exception ex)
                {
                    _logger.LogError("Error resolving hostname into IP addresses");
                    _logger.LogException(ex);
                    return ServerResult.WrongAddress;
                }
            }

            if (_pop3Port != 0)
            {
                try
                {
                    List<IPBindInfo> pBindList = new List<IPBindInfo>();
                    if (resolveAddress)
                    {
                        if (_pop3Mode == MailServerSecurityMode.None)
                        {
                            foreach (IPAddress ip in resolved)
                            {
                                _logger.LogWarning($"POP3 server Binding to IP <{ip}> at port {_pop3Port}");
                                IPBindInfo newBinding = new IPBindInfo(hostName, BindInfoProtocol.TCP, ip, _pop3Port);
                                pBindList.Add(newBinding);
                            }
                        }
                        else
                        {
                            SslMode mode = (SslMode)_pop3Mode;
                            // Fetched once and shared by all bindings of this protocol; a bad file
                            // or password throws CryptographicException and lands in the
                            // TLSCertificate result.
                            X509Certificate2 cert = RetrieveTLSCertificate();
                            foreach (IPAddress ip in resolved)
                            {
                                _logger.LogWarning($"POP3 server Binding to secure IP <{ip}> at port {_pop3Port}");
                                IPBindInfo newBinding = new IPBindInfo(hostName, BindInfoProtocol.TCP, ip, _pop3Port, mode, cert);
                                pBindList.Add(newBinding);
                            }

                        }
                    }
                    else
                    {
                        //IP address is valid, use it
                        IPAddress ipAddress = IPAddress.Parse(_serverAddress);

                        if (_pop3Mode == MailServerSecurityMode.None)
                        {
                            IPBindInfo bi = new IPBindInfo(hostName, BindInfoProtocol.TCP, ipAddress, _pop3Port);
                            pBindList.Add(bi);
                        }
                        else
                        {
                            SslMode mode = (SslMode)_pop3Mode;
                            X509Certificate2 cert = RetrieveTLSCertificate();

                            IPBindInfo newBinding = new IPBindInfo(hostName, BindInfoProtocol.TCP, ipAddress, _pop3Port, mode, cert);
                            pBindList.Add(newBinding);
                        }
                    }

                    // Bindings must be assigned before Start, because Start listens on whatever
                    // bindings are set at that moment.
                    _pop3Server.Bindings = pBindList.ToArray();
                    _pop3Server.Start();

                    // Check start status
                    TCP_Server_Status pStartStatus = _pop3Server.GetStartStatus();

                    _logger.LogError($"POP3 server status: {pStartStatus}");
                    // Maps the library status onto ServerResult: a host name error becomes
                    // WrongAddress, a port error becomes POP3PortInUse, and anything else becomes
                    // OtherError.
                    if (pStartStatus != TCP_Server_Status.SUCCESS)
                    {
                        _logger.LogError("Error starting POP3 server");
                        switch (pStartStatus)
                        {
                            case TCP_Server_Status.ERROR_HOSTNAME:
                                return ServerResult.WrongAddress;
                            case TCP_Server_Status.ERROR_PORT:
                                return ServerResult.POP3PortInUse;
                            default:
                                return ServerResult.OtherError;
                        }
                    }
                }
                catch (System.Security.Cryptography.CryptographicException crytoEx)
                {
                    _logger.LogError("Could not start POP3 server! TLS certificate error occurred");
                    _logger.LogException(crytoEx);
                    return ServerResult.TLSCertificate;
                }
                catch(Exception ex)
                {
                    _logger.LogError("Could not start POP3 server! Other error occurred.");
                    _logger.LogException(ex);
                    return ServerResult.OtherError;
                }
            }

            if (_smtpPort != 0)
            {
                try
                {
                    List<IPBindInfo> sBindList = new List<IPBindInfo>();
                    if (resolveAddress)
                    {
                        if (_smtpMode == MailServerSecurityMode.None)
                        {
                            foreach (IPAddress ip in resolved)
                            {
                                _logger.LogWarning($"SMTP server Binding to IP <{ip}> at port {_smtpPort}");
                                IPBindInfo newBinding = new IPBindInfo(hostName, BindInfoProtocol.TCP, ip, _smtpPort);
                                sBindList.Add(newBinding);
                            }
                        }
                        else
                        {
                            SslMode mode = (SslMode)_smtpMode;
                            // A second, separate certificate is loaded or generated for SMTP, so
                            // with no path configured the two protocols each get their own
                            // self-signed certificate.
                            X509Certificate2 cert = RetrieveTLSCertificate();

                            foreach (IPAddress ip in resolved)
                            {
                                _logger.LogWarning($"SMTP server Binding to secure IP <{ip}> at port {_smtpPort}");
                                IPBindInfo newBinding = new IPBindInfo(hostName, BindInfoProtocol.TCP, ip, _smtpPort, mode, cert);
                                sBindList.Add(newBinding);
                            }

                        }
                    }
                    else
                    {
                        //IP address is valid, use it
                        IPAddress ipAddress = IPAddress.Parse(_serverAddress);
                        if (_smtpMode == MailServerSecurityMode.None)
                        {
                            IPBindInfo bi = new IPBindInfo(hostName, BindInfoProtocol.TCP, ipAddress, _smtpPort);
                            sBindList.Add(bi);
                        }
                        else
                        {
                            SslMode mode = (SslMode)_smtpMode;
                            X509Certificate2 cert = RetrieveTLSCertificate();

                            IPBindInfo newBinding = new IPBindInfo(hostName, BindInfoProtocol.TCP, ipAddress, _smtpPort, mode, cert);
                            sBindList.Add(newBinding);
                        }
                    }

                    _smtpServer.Bindings = sBindList.ToArray();
                    _smtpServer.Start();

                    // Check start status
                    TCP_Server_Status sStartStatus = _smtpServer.GetStartStatus();

                    _logger.LogError($"SMTP server status: {sStartStatus}");
                    if (sStartStatus != TCP_Server_Status.SUCCESS)
                    {
                        _logger.LogError("Error starting SMTP server");
                        // Stops the POP3 server that may already be running so that a failed start
                        // never leaves only one protocol up.
                        StopPOP3Server();

                        switch (sStartStatus)
                        {
                            case TCP_Server_Status.ERROR_HOSTNAME:
                                return ServerResult.WrongAddress;
                            case TCP_Server_Status.ERROR_PORT:
                                return ServerResult.SMTPPortInUse;
                            default:
                                return ServerResult.OtherError;
                        }
                    }
                }
                catch (System.Security.Cryptography.CryptographicException cryptoEx)
                {
                    _logger.LogError("Could not start SMTP server! TLS certificate error occurred");
                    _logger.LogException(cryptoEx);
                    StopPOP3Server();
                    return ServerResult.TLSCertificate;
                }
                catch(Exception ex)
                {
                    _logger.LogError("Could not start SMTP server!");
                    _logger.LogException(ex);
                    StopPOP3Server();
                    return ServerResult.OtherError;
                }
            }
            return ServerResult.Success;
        }

        /// <summary>
        /// Stops both servers in turn; each stop is skipped if that server is not running, so the
        /// result is true even when nothing was started.
        /// </summary>
        public bool StopServer()
        {
            StopPOP3Server();
            StopSMTPServer();
            return true;
        }

        /// <summary>
        /// True if either protocol is running, so a server with only SMTP configured still reports
        /// running.
        /// </summary>
        public bool IsRunning()
        {
            return _pop3Server.IsRunning || _smtpServer.IsRunning;
        }

        /// <summary>
        /// Attaches the per-session handlers: the manufacturer check at session start, sign-in, and
        /// mailbox command handling.
        /// </summary>
        private static void Pop3Server_SessionCreated(object sender, TCP_ServerSessionEventArgs<POP3_Session> e)
        {

            e.Session.Started += new EventHandler<POP3_e_Started>(Pop3Server_Session_Started);
            e.Session.Authenticate += new EventHandler<POP3_e_Authenticate>(Pop3Server_Session_Authenticate);
            e.Session.MailboxCommand += new EventHandler<POP3_e_MailboxCommand>(Pop3Server_Session_MailboxCommand);
        }

        /// <summary>
        /// Counts retries after the first query, so a client that never passes is queried five
        /// times in all before being refused.
        /// </summary>
        private static int MAX_SNMP_GET_RETRIES = 4;
        /// <summary>
        /// Queries the remote address over SNMP for its manufacturer string; if no accepted marker
        /// is found it retries up to MAX_SNMP_GET_RETRIES times, and if it still fails it sets an
        /// error response that rejects the session. A passing client leaves the response unset, so
        /// the library's normal greeting goes out.
        /// </summary>
        private static void Pop3Server_Session_Started(object sender, POP3_e_Started e)
        {
            string mfg = SnmpClient.GetEntMfg(((POP3_Session)sender).RemoteEndPoint.Address);

            if (!CheckValidMfg(mfg))
            {
                int retries = 0;
                do
                {
                    // Checked at the top of the loop body so that the fifth round exits before
                    // issuing another query; for example, retries 0 to 3 each query again, and at
                    // 4 the loop breaks.
                    if(retries == MAX_SNMP_GET_RETRIES)
                    {
                        break;
                    }
                    _logger.LogError($"Received POP3 request but could not authorize application as Jalrovik printer. Attempt retry {retries + 1}.");
                    mfg = SnmpClient.GetEntMfg(((POP3_Session)sender).RemoteEndPoint.Address);
                    retries++;
                } while (!CheckValidMfg(mfg));

                if (!CheckValidMfg(mfg))
                {
                    e.Response = "-ERR Session rejected";
                    _logger.LogError("Received POP3 request from unauthorized client application");
                    return;
                }
            }

        }
        /// <summary>
        /// The remote address is passed so Authenticate can refuse sessions with no endpoint before
        /// the shared handler is asked.
        /// </summary>
        private static void Pop3Server_Session_Authenticate(object sender, POP3_e_Authenticate e)
        {
            e.IsAuthenticated = Authenticate(((POP3_Session)sender).RemoteEndPoint.Address, e.User, e.Password);
        }

        /// <summary>
        /// Answers a signed-in printer's mailbox commands from the user's Microsoft 365 mailbox.
        /// The relay client numbers messages from 0, POP3 from 1.
        /// </summary>
        private static void Pop3Server_Session_MailboxCommand(object sender, POP3_e_MailboxCommand e)
        {
            // The relay is created on the first mailbox command and reused for the rest of the
            // session through the session's tags, so all commands from one connection share its
            // state.
            POP3_Session session = (POP3_Session)sender;
            string user = session.AuthenticatedUserIdentity.Name;
            if (!session.Tags.ContainsKey("RelayClient"))
            {
                session.Tags["RelayClient"] = new MicrosoftOauthPOP3RelayClient();
            }
            MicrosoftOauthPOP3RelayClient relay = (MicrosoftOauthPOP3RelayClient)session.Tags["RelayClient"];
            int index = -1;
            // Turns the 1-based POP3 message number into the relay's 0-based index. "RETR 3" gives
            // index 2, while "RETR 0", "RETR -1" or "RETR x" fail here with "No such message". The
            // decrement runs only when the parse succeeds, and with no argument the index stays
            // -1.
            if (e.Arguments.Length > 0 && (!int.TryParse(e.Arguments[0], out index) || --index < 0))
            {
                e.Response = "-ERR No such message";
                return;
            }

            // Each relay call is awaited synchronously because the library reads the response
            // fields as soon as this handler returns. Commands not listed here leave the event
            // untouched.
            switch (e.Command)
            {
                case "STAT":
                    (bool statOk, int count, long size) = relay.STAT(user).GetAwaiter().GetResult();
                    e.Response = statOk ? $"+OK {count} {size}" : "-ERR Mailbox not available";
                    break;
                case "LIST":
                    // An index of -1 means no argument was given, so the whole mailbox is listed;
                    // otherwise only the one message is listed.
                    if (index < 0)
                    {
                        (bool listOk, int listCount, long listSize, Dictionary<int, long> sizes) = relay.LIST(user).GetAwaiter().GetResult();
                        e.Response = listOk ? $"+OK {listCount} messages ({listSize} octets)" : "-ERR Mailbox not available";
                        // Keys come back 0-based from the relay and are shifted to POP3 numbering,
                        // so an entry with key 0 and size 1024 becomes the line "1 1024".
                        e.Lines = sizes.Select(m => $"{m.Key + 1} {m.Value}").ToList();
                    }
                    else
                    {
                        (bool oneOk, long oneSize) = relay.LISTSingleMail(index, user).GetAwaiter().GetResult();
                        e.Response = oneOk ? $"+OK {index + 1} {oneSize}" : "-ERR No such message";
                    }
                    break;
                case "UIDL":
                    if (index < 0)
                    {
                        (bool uidlOk, int uidlCount, long uidlSize, Dictionary<int, string> uids) = relay.UIDL(user).GetAwaiter().GetResult();
                        e.Response = uidlOk ? "+OK" : "-ERR Mailbox not available";
                        // Same shift as LIST: a relay key of 4 with uid "abc" is sent as "5 abc".
                        e.Lines = uids.Select(m => $"{m.Key + 1} {m.Value}").ToList();
                    }
                    else
                    {
                        (bool oneOk, string uid) = relay.UIDLSingleMail(index, user).GetAwaiter().GetResult();
                        e.Response = oneOk ? $"+OK {index + 1} {uid}" : "-ERR No such message";
                    }
                    break;
                case "RETR":
                    (bool retrOk, Stream message, long messageSize) = relay.RETR(index, user).GetAwaiter().GetResult();
                    e.Response = retrOk ? $"+OK {messageSize} octets" : "-ERR No such message";
                    // The stream is handed over only on success, so a failed fetch sends just the
                    // error line.
                    e.Data = retrOk ? message : null;
                    break;
                case "TOP":
                    (bool topOk, Stream headers) = relay.TOP(index, user).GetAwaiter().GetResult();
                    e.Response = topOk ? "+OK" : "-ERR No such message";
                    e.Data = topOk ? headers : null;
                    break;
                case "DELE":
                    e.Response = relay.DELE(index, user).GetAwaiter().GetResult() ? $"+OK Message {index + 1} deleted" : "-ERR No such message";
                    break;
                case "QUIT":
                    // Only tells the relay to finish; the response is left to the library.
                    relay.QUIT();
                    break;
            }
        }

        /// <summary>
        /// Wires the message handlers and registers PLAIN and LOGIN SASL mechanisms, both of which
        /// defer to Authenticate with the session's remote address, captured from the event
        /// arguments.
        /// </summary>
        private static void SmtpServer_SessionCreated(object sender, TCP_ServerSessionEventArgs<SMTP_Session> e)
        {
            e.Session.Started += new EventHandler<SMTP_e_Started>(SmtpServer_Session_Started);

            //Release the stream object, else we get into problems
            e.Session.GetMessageStream += new EventHandler<SMTP_e_Message>(SmtpServer_Session_GetMessageStream);
            e.Session.MessageStoringCanceled += new EventHandler(SmtpServer_Session_MessageStoringCanceled);
            e.Session.MessageStoringCompleted += new EventHandler<SMTP_e_MessageStored>(SmtpServer_Session_MessageStoringCompleted);

            // Add PLAIN authentication handler
            AUTH_SASL_ServerMechanism_Plain plain = new AUTH_SASL_ServerMechanism_Plain(false);
            // Any exception thrown while checking credentials, including one from the shared
            // handler, counts as a failed sign-in instead of reaching the library.
            plain.Authenticate += delegate (object s, AUTH_e_Authenticate e1)
            {
                try
                {
                    e1.IsAuthenticated = Authenticate(e.Session.RemoteEndPoint.Address, e1.UserName, e1.Password);
                }
                catch (Exception)
                {
                    e1.IsAuthenticated = false;
                }
            };
            // Registered under each mechanism's own name so that it can be offered and selected by
            // name.
            e.Session.Authentications.Add(plain.Name, plain);

            // Add LOGIN authentication handler
            AUTH_SASL_ServerMechanism_Login login = new AUTH_SASL_ServerMechanism_Login(false);
            login.Authenticate += delegate (object s, AUTH_e_Authenticate e1)
            {
                try
                {
                    e1.IsAuthenticated = Authenticate(e.Session.RemoteEndPoint.Address, e1.UserName, e1.Password);
                }
                catch
                {
                    e1.IsAuthenticated = false;
                }
            };
            e.Session.Authentications.Add(login.Name, login);
        }

        /// <summary>
        /// Same manufacturer check and retry count as the POP3 start handler; a client that never
        /// passes gets a 550 reply, and a client that passes gets no reply set, so the library
        /// continues normally.
        /// </summary>
        private static void SmtpServer_Session_Started(object sender, SMTP_e_Started e)
        {
            string mfg = SnmpClient.GetEntMfg(((SMTP_Session)sender).RemoteEndPoint.Address);

            if (!CheckValidMfg(mfg))
            {
                int retries = 0;
                do
                {
                    if (retries == MAX_SNMP_GET_RETRIES)
                    {
                        break;
                    }
                    _logger.LogError($"Received SMTP request but could not authorize application as Jalrovik printer. Attempt retry {retries + 1}.");
                    mfg = SnmpClient.GetEntMfg(((SMTP_Session)sender).RemoteEndPoint.Address);
                    retries++;
                } while (!CheckValidMfg(mfg));

                if (!CheckValidMfg(mfg))
                {
                    e.Reply = new SMTP_Reply(550, "Access denied: Unauthorized client application.");
                    _logger.LogError("Received SMTP request from unauthorized client application");
                    return;
                }
            }
        }

        /// <summary>
        /// Opens the relay to Microsoft 365 as the signed-in user. Without a relay no stream is
        /// handed on, and the session refuses the message.
        /// </summary>
        private static void SmtpServer_Session_GetMessageStream(object sender, SMTP_e_Message e)
        {
            // Builds the relay for this message and, once every connection step has succeeded,
            // returns a stream that forwards each write straight to it.
            SMTP_Session session = (SMTP_Session)sender;
            MicrosoftOauthSMTPRelayClient relay = new MicrosoftOauthSMTPRelayClient();
            // Keyed by mailbox, so a recipient given twice collapses to one entry, with the later
            // entry kept.
            Dictionary<string, SMTP_RcptTo> rcptTos = new Dictionary<string, SMTP_RcptTo>();
            foreach (SMTP_RcptTo rcptTo in session.To)
            {
                rcptTos[rcptTo.Mailbox] = rcptTo;
            }
            // Null when the session has not signed in; the next step then fails and the message is
            // refused.
            relay.SetMicrosoftUsername(session.AuthenticatedUserIdentity?.Name);
            // SetAccessToken refuses a session that has not signed in (no username).
            if (!relay.SetAccessToken().GetAwaiter().GetResult() || !relay.Connect() || !relay.Authenticate() || !relay.BeginDataRelay(rcptTos))
            {
                _logger.LogError("Could not start relaying the message to Microsoft 365.");
                relay.Dispose();
                // Leaving e.Stream unset is what makes the session refuse the message.
                return;
            }

            // The session writes the message itself; the relay sends DATA as is, so lines that
            // start with a dot get another one.
            bool lineStart = true;
            NotifyingMemoryStream stream = new NotifyingMemoryStream();
            stream.DataWritten += delegate (byte[] buffer, int offset, int count)
            {
                // Eight extra slots are only a starting capacity; the list grows if a buffer holds
                // more leading dots.
                List<byte> data = new List<byte>(count + 8);
                for (int i = offset; i < offset + count; i++)
                {
                    if (lineStart && buffer[i] == '.')
                    {
                        data.Add((byte)'.');
                    }
                    data.Add(buffer[i]);
                    // Only LF ends a line here; a CR on its own does not reset the line start.
                    lineStart = buffer[i] == '\n';
                }
                relay.SendBufferedData(data.ToArray(), data.Count);
            };
            // Both objects are stored so that the completed and cancelled handlers, which get only
            // the session, can finish or dispose them.
            session.Tags["MessageStream"] = stream;
            session.Tags["RelayClient"] = relay;
            e.Stream = stream;
        }

        /// <summary>
        /// Disposes the stream and relay stored for the message, so nothing stays open when the
        /// transfer is abandoned.
        /// </summary>
        private static void SmtpServer_Session_MessageStoringCanceled(object sender, EventArgs e)
        {
            // Get session
            SMTP_Session session = (SMTP_Session)sender;
            // Any failure here, such as the tags never having been stored because the relay could
            // not be opened, is swallowed so that cancelling never throws.
            try
            {
                // Get message stream from session tags
                ((IDisposable)session.Tags["MessageStream"]).Dispose();
                ((IDisposable)session.Tags["RelayClient"]).Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finishes the relayed transfer and turns a relay failure into a 554 reply, so the sender
        /// learns the message was not delivered.
        /// </summary>
        private static void SmtpServer_Session_MessageStoringCompleted(object sender, SMTP_e_MessageStored e)
        {
            SMTP_Session session = (SMTP_Session)sender;
            MicrosoftOauthSMTPRelayClient relay = (MicrosoftOauthSMTPRelayClient)session.Tags["RelayClient"];
            // CloseConnection runs only if CloseData succeeded; either failure gives the same
            // reply.
            if (!relay.CloseData() || !relay.CloseConnection())
            {
                _logger.LogError("Relaying the message to Microsoft 365 failed.");
                e.Reply = new SMTP_Reply(554, "Transaction failed: the message could not be relayed.");
            }
            // Disposal and tag removal happen on success and failure alike, so a later message in
            // the same session starts with a fresh relay.
            relay.Dispose();
            session.Tags.Remove("RelayClient");
            session.Tags.Remove("MessageStream");
        }

        /// <summary>
        /// Refuses a missing remote address or user name before asking the shared handler; a null
        /// password is still passed on to the handler.
        /// </summary>
        private static bool Authenticate(IPAddress ip, string username, string password)
        {
            if (ip == null)
            {
                _logger.LogError("Authentication error, ip is null.");
                return false;
            }

            if (username == null)
            {
                _logger.LogError($"Authenticating {ip} username is null.");
                return false;
            }

            _logger.LogInformation($"Authenticating user {username} from host {ip}");

            return AuthenticateUser(username, password);
        }

        /// <summary>
        /// With no handler registered, every sign-in is refused.
        /// </summary>
        private static bool AuthenticateUser(string username, string pass)
        {
            if (AuthenticateClientHandler != null)
            {
                return AuthenticateClientHandler(username, pass);
            }

            _logger.LogError("AuthenticateClientHanlder is null!");
            return false;

        }

        /// <summary>
        /// Accepts the manufacturer string if it contains any of four fixed markers; the match is
        /// case-sensitive and any one hit is enough.
        /// </summary>
        private static bool CheckValidMfg(string mfg)
        {
            if(mfg.Contains("Jalrovik") || mfg.Contains("UTAX") || mfg.Contains("_TA") || mfg.Contains("TA_")) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Disconnects a snapshot of the open sessions before stopping, so the loop does not walk a
        /// collection that changes as sessions close.
        /// </summary>
        private void StopPOP3Server()
        {
            if (_pop3Server.IsRunning)
            {
                foreach (TCP_ServerSession session in _pop3Server.Sessions.ToArray())
                {
                    session.Disconnect();
                }

                _logger.LogInformation("Stopping POP3 server.");
                _pop3Server.Stop();
            }
        }

        /// <summary>
        /// Same as StopPOP3Server for SMTP: a snapshot of the sessions is disconnected first, and a
        /// server that is not running is left alone.
        /// </summary>
        private void StopSMTPServer()
        {
            if (_smtpServer.IsRunning)
            {
                foreach (TCP_ServerSession session in _smtpServer.Sessions.ToArray())
                {
                    session.Disconnect();
                }
                _smtpServer.Stop();
            }
        }

        /// <summary>
        /// Chooses the certificate source: a generated self-signed certificate when no path is set,
        /// a file loaded without a password when no password is set, or a password-protected file
        /// loaded with its key marked exportable.
        /// </summary>
        private X509Certificate2 RetrieveTLSCertificate()
        {
            X509Certificate2 cert;
            if (string.IsNullOrEmpty(_certificatePath))
            {
                cert = X509CertificateHelper.GenerateSelfSignedCertificate();
            }
            else if (string.IsNullOrEmpty(_certificatePass))
            {
                cert = new X509Certificate2(Path.GetFullPath(_certificatePath));
            }
            else
            {
                cert = new X509Certificate2(Path.GetFullPath(_certificatePath), _certificatePass, X509KeyStorageFlags.Exportable);
            }
            return cert;
        }

        static bool IsIPAddress(string input)
        {
            // Regular expression for an IPv4 address
            string ipv4Pattern = @"^(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$";

            // Regular expression for an IPv6 address
            string ipv6Pattern = @"^([0-9a-fA-F]{1,4}:){7}([0-9a-fA-F]{1,4}|:)$";

            // Check if input matches the IPv4 pattern
            bool isIPv4 = Regex.IsMatch(input, ipv4Pattern);

            // Check if input matches the IPv6 pattern
            bool isIPv6 = Regex.IsMatch(input, ipv6Pattern);

            return isIPv4 || isIPv6;
        }
    }
}
