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
        private string _serverAddress;
        private int _pop3Port;
        private MailServerSecurityMode _pop3Mode;
        private int _smtpPort;
        private MailServerSecurityMode _smtpMode;
        private string _certificatePath = null;
        private string _certificatePass = null;
        public string IpAddress { get { return _serverAddress; } set { _serverAddress = value; } }
        public int Port { get { return _pop3Port; } set { _pop3Port = value; } }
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

            if (!_initialized)
            {
                _initialized = true;
                _pop3Server.SessionCreated += new EventHandler<TCP_ServerSessionEventArgs<POP3_Session>>(Pop3Server_SessionCreated);

                _smtpServer.SessionCreated += new EventHandler<TCP_ServerSessionEventArgs<SMTP_Session>>(SmtpServer_SessionCreated);
            }
        }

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

        public ServerResult StartServer()
        {
            bool resolveAddress = false;

            string hostName = Dns.GetHostName(); // Retrive the Name of HOST
            IPAddress[] resolved = null;

            if (_smtpPort == 0 && _pop3Port == 0)
            {
                _logger.LogWarning("Servers have not been configured!");
                return ServerResult.NotConfigured;
            }

            if (!IsIPAddress(_serverAddress))
            {
                resolveAddress = true;
                try
                {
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

                    var pBindInfoList = pBindList.ToArray();
                    _pop3Server.Bindings = pBindInfoList;
                    _pop3Server.Start();

                    // Check start status
                    MOCK_TCP_Server_Status pStartStatus = _pop3Server.GetStartStatus();

                    _logger.LogError($"POP3 server status: {pStartStatus}");
                    if (pStartStatus != MOCK_TCP_Server_Status.SUCCESS)
                    {
                        _logger.LogError("Error starting POP3 server");
                        switch (pStartStatus)
                        {
                            case MOCK_TCP_Server_Status.ERROR_HOSTNAME:
                                return ServerResult.WrongAddress;
                            case MOCK_TCP_Server_Status.ERROR_PORT:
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

                    var sBindInfoList = sBindList.ToArray();
                    _smtpServer.Bindings = sBindInfoList;
                    _smtpServer.Start();

                    // Check start status
                    MOCK_TCP_Server_Status sStartStatus = _smtpServer.GetStartStatus();

                    _logger.LogError($"SMTP server status: {sStartStatus}");
                    if (sStartStatus != MOCK_TCP_Server_Status.SUCCESS)
                    {
                        _logger.LogError("Error starting SMTP server");
                        StopPOP3Server();

                        switch (sStartStatus)
                        {
                            case MOCK_TCP_Server_Status.ERROR_HOSTNAME:
                                return ServerResult.WrongAddress;
                            case MOCK_TCP_Server_Status.ERROR_PORT:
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

        public bool StopServer()
        {
            StopPOP3Server();
            StopSMTPServer();
            return true;
        }

        public bool IsRunning()
        {
            return _pop3Server.IsRunning || _smtpServer.IsRunning;
        }

        private static void Pop3Server_SessionCreated(object sender, TCP_ServerSessionEventArgs<POP3_Session> e)
        {

            e.Session.Started += new EventHandler<POP3_e_Started>(Pop3Server_Session_Started);
            e.Session.Authenticate += new EventHandler<POP3_e_Authenticate>(Pop3Server_Session_Authenticate);
        }

        private static int MAX_SNMP_GET_RETRIES = 4;
        private static void Pop3Server_Session_Started(object sender, POP3_e_Started e)
        {
            string mfg = SnmpClient.GetEntMfg(((POP3_Session)sender).RemoteEndPoint.Address);

            if (!CheckValidMfg(mfg))
            {
                int retries = 0;
                do
                {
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
        private static void Pop3Server_Session_Authenticate(object sender, POP3_e_Authenticate e)
        {
            e.IsAuthenticated = Authenticate(((POP3_Session)sender).RemoteEndPoint.Address, e.User, e.Password);
        }

        private static void SmtpServer_SessionCreated(object sender, TCP_ServerSessionEventArgs<SMTP_Session> e)
        {
            e.Session.Started += new EventHandler<SMTP_e_Started>(SmtpServer_Session_Started);

            //Release the stream object, else we get into problems
            e.Session.GetMessageStream += new EventHandler<SMTP_e_Message>(SmtpServer_Session_GetMessageStream);
            e.Session.MessageStoringCanceled += new EventHandler(SmtpServer_Session_MessageStoringCanceled);
            e.Session.MessageStoringCompleted += new EventHandler<SMTP_e_MessageStored>(SmtpServer_Session_MessageStoringCompleted);

            // Add PLAIN authentication handler
            AUTH_SASL_ServerMechanism_Plain plain = new AUTH_SASL_ServerMechanism_Plain(false);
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
                    SMTP_Reply rep = new SMTP_Reply(550, "Access denied: Unauthorized client application.");
                    e.Reply = rep;
                    _logger.LogError("Received SMTP request from unauthorized client application");
                    return;
                }
            }
        }

        private static void SmtpServer_Session_GetMessageStream(object sender, SMTP_e_Message e)
        {
        }

        private static void SmtpServer_Session_MessageStoringCanceled(object sender, EventArgs e)
        {
            // Get session
            SMTP_Session session = (SMTP_Session)sender;
            try
            {
                // Get message stream from session tags
                ((IDisposable)session.Tags["MessageStream"]).Dispose();
            }
            catch
            {
            }
        }

        private static void SmtpServer_Session_MessageStoringCompleted(object sender, SMTP_e_MessageStored e)
        {

        }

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

        private static bool AuthenticateUser(string username, string pass)
        {
            if (AuthenticateClientHandler != null)
            {
                return AuthenticateClientHandler(username, pass);
            }

            _logger.LogError("AuthenticateClientHanlder is null!");
            return false;

        }

        private static bool CheckValidMfg(string mfg)
        {
            if(mfg.Contains("Jalrovik") || mfg.Contains("UTAX") || mfg.Contains("_TA") || mfg.Contains("TA_")) {
                return true;
            }

            return false;
        }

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
