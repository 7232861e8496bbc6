// SKELETON: signatures only; to be implemented.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using LumiSoft.Net.TCP;

namespace LumiSoft.Net
{
    public class Error_EventArgs : EventArgs
    {
        public Error_EventArgs(Exception x) { Exception = x; }
        public Exception Exception { get; }
    }

    public class IPBindInfo
    {
        public IPBindInfo(string hostName, BindInfoProtocol protocol, IPAddress ip, int port) : this(hostName, protocol, ip, port, SslMode.None, null) { }
        public IPBindInfo(string hostName, BindInfoProtocol protocol, IPAddress ip, int port, SslMode sslMode, X509Certificate2 sslCertificate)
        {
            HostName = hostName; Protocol = protocol; IP = ip; Port = port; SslMode = sslMode; Certificate = sslCertificate;
        }
        public string HostName { get; }
        public BindInfoProtocol Protocol { get; }
        public IPAddress IP { get; }
        public int Port { get; }
        public SslMode SslMode { get; }
        public X509Certificate2 Certificate { get; }
    }
}

namespace LumiSoft.Net.TCP
{
    public abstract class TCP_ServerSession
    {
        public IPEndPoint RemoteEndPoint { get; }
        public Dictionary<string, object> Tags { get; } = new Dictionary<string, object>();
        /// <summary>Null until the client has signed in.</summary>
        public GenericIdentity AuthenticatedUserIdentity { get; protected set; }
        public void Disconnect() { }
    }

    public class TCP_ServerSessionEventArgs<T> : EventArgs where T : TCP_ServerSession
    {
        public T Session { get; }
    }

    public class TCP_Server<T> where T : TCP_ServerSession, new()
    {
        public IPBindInfo[] Bindings { get; set; }
        public int MaxConnections { get; set; }
        public bool IsRunning { get; }
        public T[] Sessions { get; }
        public event EventHandler<TCP_ServerSessionEventArgs<T>> SessionCreated;
        public void Start() { }
        public void Stop() { }
        public MOCK_TCP_Server_Status GetStartStatus() => MOCK_TCP_Server_Status.SUCCESS;
    }
}

namespace LumiSoft.Net.AUTH
{
    public class AUTH_e_Authenticate : EventArgs
    {
        public string AuthorizationID { get; }
        public string UserName { get; }
        public string Password { get; }
        public bool IsAuthenticated { get; set; }
    }

    public abstract class AUTH_SASL_ServerMechanism
    {
        public abstract string Name { get; }
        public bool IsCompleted { get; protected set; }
        public bool IsAuthenticated { get; protected set; }
        public string UserName { get; protected set; }
        /// <summary>Takes the client's decoded response, returns the server's next challenge.</summary>
        public abstract byte[] Continue(byte[] clientResponse);
        public abstract void Reset();
    }

    public class AUTH_SASL_ServerMechanism_Plain : AUTH_SASL_ServerMechanism
    {
        public AUTH_SASL_ServerMechanism_Plain(bool requireSSL) { }
        public event EventHandler<AUTH_e_Authenticate> Authenticate;
        public override string Name => "PLAIN";
        public override byte[] Continue(byte[] clientResponse) => null;
        public override void Reset() { }
    }

    public class AUTH_SASL_ServerMechanism_Login : AUTH_SASL_ServerMechanism
    {
        public AUTH_SASL_ServerMechanism_Login(bool requireSSL) { }
        public event EventHandler<AUTH_e_Authenticate> Authenticate;
        public override string Name => "LOGIN";
        public override byte[] Continue(byte[] clientResponse) => null;
        public override void Reset() { }
    }
}

namespace LumiSoft.Net.SMTP.Server
{
    public class SMTP_Reply
    {
        public SMTP_Reply(int replyCode, string text) { ReplyCode = replyCode; Text = text; }
        public int ReplyCode { get; }
        public string Text { get; }
    }

    public class SMTP_RcptTo
    {
        public SMTP_RcptTo(string mailbox) { Mailbox = mailbox; }
        public string Mailbox { get; }
    }

    public class SMTP_e_Started : EventArgs
    {
        /// <summary>Starts as the 220 greeting; any other code refuses the session.</summary>
        public SMTP_Reply Reply { get; set; }
    }

    public class SMTP_e_Message : EventArgs
    {
        /// <summary>Where the session writes the message; left null, DATA is refused.</summary>
        public Stream Stream { get; set; }
    }

    public class SMTP_e_MessageStored : EventArgs
    {
        public Stream Stream { get; }
        /// <summary>Starts as 250; the handler may replace it with an error.</summary>
        public SMTP_Reply Reply { get; set; }
    }

    public class SMTP_Session : TCP_ServerSession
    {
        public Dictionary<string, AUTH.AUTH_SASL_ServerMechanism> Authentications { get; } = new Dictionary<string, AUTH.AUTH_SASL_ServerMechanism>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Recipients of the current mail transaction.</summary>
        public SMTP_RcptTo[] To { get; }
        public event EventHandler<SMTP_e_Started> Started;
        public event EventHandler<SMTP_e_Message> GetMessageStream;
        public event EventHandler MessageStoringCanceled;
        public event EventHandler<SMTP_e_MessageStored> MessageStoringCompleted;
    }

    public class SMTP_Server : TCP_Server<SMTP_Session>
    {
        public string GreetingText { get; set; }
    }
}

namespace LumiSoft.Net.POP3.Server
{
    public class POP3_e_Started : EventArgs
    {
        /// <summary>Starts as the +OK greeting; a -ERR response refuses the session.</summary>
        public string Response { get; set; }
    }

    public class POP3_e_Authenticate : EventArgs
    {
        public string User { get; }
        public string Password { get; }
        public bool IsAuthenticated { get; set; }
    }

    /// <summary>
    /// A mailbox command of a signed-in session: STAT, LIST, UIDL, RETR, TOP, DELE or QUIT.
    /// </summary>
    public class POP3_e_MailboxCommand : EventArgs
    {
        /// <summary>Upper case command name.</summary>
        public string Command { get; }
        public string[] Arguments { get; }
        /// <summary>The status line to send: "+OK ..." or "-ERR ...".</summary>
        public string Response { get; set; }
        /// <summary>Lines of a multi-line listing (LIST, UIDL without argument).</summary>
        public List<string> Lines { get; set; }
        /// <summary>Message text of a multi-line reply (RETR, TOP); the session dot-stuffs it.</summary>
        public Stream Data { get; set; }
    }

    public class POP3_Session : TCP_ServerSession
    {
        public event EventHandler<POP3_e_Started> Started;
        public event EventHandler<POP3_e_Authenticate> Authenticate;
        public event EventHandler<POP3_e_MailboxCommand> MailboxCommand;
    }

    public class POP3_Server : TCP_Server<POP3_Session>
    {
        public string GreetingText { get; set; }
    }
}
