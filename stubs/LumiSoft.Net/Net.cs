// Replacement for LumiSoft.Net (not served): shared types of the server library.
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace LumiSoft.Net
{
    /// <summary>
    /// Error event arguments, and the host, address, port, SSL mode and certificate a listener
    /// binds with.
    /// </summary>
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
