// Replacement for LumiSoft.Net (not served): TCP listener and line based session with SSL/STARTTLS.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;

namespace LumiSoft.Net.TCP
{
    public abstract class TCP_ServerSession
    {
        private TcpClient m_pClient;
        private Stream m_pStream;
        private readonly byte[] m_pBuffer = new byte[8192];
        private int m_Offset;
        private int m_Count;

        public IPEndPoint RemoteEndPoint { get; private set; }
        public Dictionary<string, object> Tags { get; } = new Dictionary<string, object>();
        /// <summary>Null until the client has signed in.</summary>
        public GenericIdentity AuthenticatedUserIdentity { get; protected set; }

        internal IPEndPoint LocalEndPoint { get; private set; }
        internal IPBindInfo BindInfo { get; private set; }
        internal object Server { get; private set; }
        internal bool IsSecure { get; private set; }
        internal string HostName => BindInfo.HostName ?? Dns.GetHostName();

        public void Disconnect()
        {
            m_pClient?.Close();
        }

        internal void Init(TcpClient client, IPBindInfo bindInfo, object server)
        {
            m_pClient = client;
            m_pClient.ReceiveTimeout = 300000;
            m_pClient.SendTimeout = 300000;
            m_pStream = client.GetStream();
            RemoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
            LocalEndPoint = (IPEndPoint)client.Client.LocalEndPoint;
            BindInfo = bindInfo;
            Server = server;
        }

        internal void Run()
        {
            try
            {
                if (BindInfo.SslMode == SslMode.SSL)
                {
                    SwitchToSecure();
                }
                OnRun();
            }
            catch
            {
                // A failed handshake or write ends the session.
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>Runs the protocol after connect (and the SSL handshake).</summary>
        internal virtual void OnRun() { }

        /// <summary>Starts TLS on the connection (SSL binding or STARTTLS/STLS).</summary>
        internal void SwitchToSecure()
        {
            SslStream ssl = new SslStream(m_pStream, false);
            ssl.AuthenticateAsServer(BindInfo.Certificate);
            m_pStream = ssl;
            m_Offset = m_Count = 0;
            IsSecure = true;
        }

        /// <summary>Reads one line without its CRLF; null when the connection ended or failed.</summary>
        internal byte[] ReadLineBytes()
        {
            MemoryStream line = new MemoryStream();
            while (true)
            {
                if (m_Offset == m_Count)
                {
                    try
                    {
                        m_Count = m_pStream.Read(m_pBuffer, 0, m_pBuffer.Length);
                    }
                    catch
                    {
                        m_Count = 0;
                    }
                    m_Offset = 0;
                    if (m_Count == 0)
                    {
                        return null;
                    }
                }
                int lf = Array.IndexOf(m_pBuffer, (byte)'\n', m_Offset, m_Count - m_Offset);
                int end = lf < 0 ? m_Count : lf;
                line.Write(m_pBuffer, m_Offset, end - m_Offset);
                m_Offset = lf < 0 ? m_Count : lf + 1;
                if (lf >= 0)
                {
                    byte[] bytes = line.ToArray();
                    return bytes.Length > 0 && bytes[^1] == '\r' ? bytes[..^1] : bytes;
                }
            }
        }

        internal string ReadLine()
        {
            byte[] line = ReadLineBytes();
            return line == null ? null : Encoding.UTF8.GetString(line);
        }

        /// <summary>Writes one reply (one or more CRLF lines) in one write.</summary>
        internal void WriteLine(string text)
        {
            Write(Encoding.UTF8.GetBytes(text + "\r\n"));
        }

        internal void Write(byte[] data)
        {
            m_pStream.Write(data, 0, data.Length);
            m_pStream.Flush();
        }

        internal static void SplitCommand(string line, out string command, out string args)
        {
            int space = line.IndexOf(' ');
            command = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
            args = space < 0 ? "" : line.Substring(space + 1).Trim();
        }
    }

    public class TCP_ServerSessionEventArgs<T> : EventArgs where T : TCP_ServerSession
    {
        internal TCP_ServerSessionEventArgs(T session) { Session = session; }
        public T Session { get; }
    }

    public class TCP_Server<T> where T : TCP_ServerSession, new()
    {
        private readonly List<T> m_pSessions = new List<T>();
        private readonly List<TcpListener> m_pListeners = new List<TcpListener>();
        private CancellationTokenSource m_pCancel;
        private TCP_Server_Status m_StartStatus = TCP_Server_Status.SUCCESS;

        public IPBindInfo[] Bindings { get; set; }
        public int MaxConnections { get; set; }
        public bool IsRunning { get; private set; }
        public T[] Sessions
        {
            get { lock (m_pSessions) { return m_pSessions.ToArray(); } }
        }
        public event EventHandler<TCP_ServerSessionEventArgs<T>> SessionCreated;

        public void Start()
        {
            if (IsRunning)
            {
                return;
            }
            try
            {
                foreach (IPBindInfo binding in Bindings ?? Array.Empty<IPBindInfo>())
                {
                    TcpListener listener = new TcpListener(binding.IP, binding.Port);
                    m_pListeners.Add(listener);
                    listener.Start();
                }
            }
            catch (Exception x)
            {
                m_StartStatus = (x as SocketException)?.SocketErrorCode switch
                {
                    SocketError.AddressAlreadyInUse => TCP_Server_Status.ERROR_PORT,
                    SocketError.AddressNotAvailable => TCP_Server_Status.ERROR_HOSTNAME,
                    _ => TCP_Server_Status.ERROR_OTHER
                };
                CloseListeners();
                return;
            }
            m_pCancel = new CancellationTokenSource();
            for (int i = 0; i < m_pListeners.Count; i++)
            {
                TcpListener listener = m_pListeners[i];
                IPBindInfo binding = Bindings[i];
                CancellationToken token = m_pCancel.Token;
                Task.Run(() => AcceptLoop(listener, binding, token));
            }
            m_StartStatus = TCP_Server_Status.SUCCESS;
            IsRunning = true;
        }

        public void Stop()
        {
            m_pCancel?.Cancel();
            CloseListeners();
            IsRunning = false;
        }

        public TCP_Server_Status GetStartStatus() => m_StartStatus;

        private void CloseListeners()
        {
            foreach (TcpListener listener in m_pListeners)
            {
                listener.Stop();
            }
            m_pListeners.Clear();
        }

        private async Task AcceptLoop(TcpListener listener, IPBindInfo binding, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(token);
                }
                catch
                {
                    continue;
                }
                if (MaxConnections > 0 && Sessions.Length >= MaxConnections)
                {
                    client.Close();
                    continue;
                }
                T session = new T();
                try
                {
                    session.Init(client, binding, this);
                    lock (m_pSessions) { m_pSessions.Add(session); }
                    SessionCreated?.Invoke(this, new TCP_ServerSessionEventArgs<T>(session));
                }
                catch
                {
                    lock (m_pSessions) { m_pSessions.Remove(session); }
                    client.Close();
                    continue;
                }
                _ = Task.Factory.StartNew(() =>
                {
                    session.Run();
                    lock (m_pSessions) { m_pSessions.Remove(session); }
                }, TaskCreationOptions.LongRunning);
            }
        }
    }
}
