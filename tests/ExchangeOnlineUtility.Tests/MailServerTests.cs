/*
 * Exercises MailServer end to end over loopback: starting, stopping and restarting, and the
 * ServerResult given for each kind of start failure. It also checks that POP3 and SMTP clients are
 * refused while a PrinterAgent built from an "Other Corp" device string exists. Each test instance
 * picks its own pair of free ports and stops the server in Dispose. Real MailKit clients act as
 * the other side, made to accept any server certificate through the Client helper.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BrinoRia;
using BrinoRia.Enums;
using MailKit;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using Xunit;

namespace ExchangeOnlineUtility.Tests;

public class MailServerTests : IDisposable
{
    private readonly MailServer server = new MailServer();
    private readonly (int popPort, int smtpPort) ports = FreeTcpPorts();
    private int popPort => this.ports.popPort;
    private int smtpPort => this.ports.smtpPort;

    public void Dispose() => this.server.StopServer();

    /// <summary>Two TCP ports that are free, and not the same.</summary>
    internal static (int, int) FreeTcpPorts()
    {
        // Port 0 lets the operating system pick a free port. Both listeners are open at the same
        // time, so the two ports cannot be equal. They are closed again so the server can bind
        // them.
        var first = new TcpListener(IPAddress.Loopback, 0);
        var second = new TcpListener(IPAddress.Loopback, 0);
        first.Start();
        second.Start();
        var ports = (((IPEndPoint)first.LocalEndpoint).Port, ((IPEndPoint)second.LocalEndpoint).Port);
        first.Stop();
        second.Stop();
        return ports;
    }

    internal static T Client<T>(T client) where T : MailService
    {
        // Accepting every certificate and skipping revocation checks lets the clients talk to a
        // server that uses a self-signed certificate.
        client.ServerCertificateValidationCallback = (s, c, h, e) => true;
        client.CheckCertificateRevocation = false;
        return client;
    }

    [Fact]
    public void StartsStopsAndStartsAgain()
    {
        // SMTP with STARTTLS is given no certificate file here, and the start still reports
        // Success.
        this.server.Configure("localhost", this.popPort, this.smtpPort, MailServerSecurityMode.None, MailServerSecurityMode.STARTTLS, null, null);
        Assert.Equal(ServerResult.Success, this.server.StartServer());
        Assert.True(this.server.IsRunning());
        Assert.True(this.server.StopServer());
        Assert.False(this.server.IsRunning());
        // Once stopped, nothing listens on the SMTP port, so the connect attempt throws.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", this.smtpPort));
        // A second start on the same ports succeeds, and both ports accept connections again.
        Assert.Equal(ServerResult.Success, this.server.StartServer());
        using var pop = new TcpClient("127.0.0.1", this.popPort);
        using var smtp = new TcpClient("127.0.0.1", this.smtpPort);
    }

    [Fact]
    public void ReportsEachStartError()
    {
        // Port 0 for both services gives NotConfigured rather than a port chosen by the system.
        this.server.Configure("127.0.0.1", 0, 0, MailServerSecurityMode.None, MailServerSecurityMode.None, null, null);
        Assert.Equal(ServerResult.NotConfigured, this.server.StartServer());

        // A host name under .invalid never resolves, which must give WrongAddress.
        this.server.Configure("no-such-host.invalid", this.popPort, this.smtpPort, MailServerSecurityMode.None, MailServerSecurityMode.None, null, null);
        Assert.Equal(ServerResult.WrongAddress, this.server.StartServer());

        // This listener holds one port busy. It is used first as the POP3 port and then as the
        // SMTP port, so each service reports its own PortInUse result.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        int takenPort = ((IPEndPoint)taken.LocalEndpoint).Port;
        this.server.Configure("127.0.0.1", takenPort, this.smtpPort, MailServerSecurityMode.None, MailServerSecurityMode.None, null, null);
        Assert.Equal(ServerResult.POP3PortInUse, this.server.StartServer());
        this.server.Configure("127.0.0.1", this.popPort, takenPort, MailServerSecurityMode.None, MailServerSecurityMode.None, null, null);
        Assert.Equal(ServerResult.SMTPPortInUse, this.server.StartServer());
        // After these failed starts the server must not be left running.
        Assert.False(this.server.IsRunning());
        taken.Stop();

        // A self-signed certificate for CN=localhost, valid for one day, is exported as a PFX
        // protected by "right". Opening it with "wrong" must give TLSCertificate.
        string pfx = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pfx");
        using (var rsa = RSA.Create(2048))
        {
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            File.WriteAllBytes(pfx, request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx, "right"));
        }
        this.server.Configure("127.0.0.1", this.popPort, this.smtpPort, MailServerSecurityMode.SSL, MailServerSecurityMode.SSL, pfx, "wrong");
        Assert.Equal(ServerResult.TLSCertificate, this.server.StartServer());
        // The same file with the right password must let both SSL services start.
        this.server.Configure("127.0.0.1", this.popPort, this.smtpPort, MailServerSecurityMode.SSL, MailServerSecurityMode.SSL, pfx, "right");
        Assert.Equal(ServerResult.Success, this.server.StartServer());
        File.Delete(pfx);
    }

    [Fact]
    public void OtherPrintersAreRefused()
    {
        // The agent stays alive for the whole test through using. While it exists, both services
        // refuse at connect.
        using var printer = new PrinterAgent("MFG:Other Corp;MDL:X;");
        this.server.Configure("127.0.0.1", this.popPort, this.smtpPort, MailServerSecurityMode.None, MailServerSecurityMode.None, null, null);
        Assert.Equal(ServerResult.Success, this.server.StartServer());

        using var smtp = Client(new SmtpClient());
        // SMTP refuses in its greeting with MailboxUnavailable, which MailKit turns into an
        // SmtpCommandException.
        Assert.Equal(SmtpStatusCode.MailboxUnavailable, Assert.Throws<SmtpCommandException>(() => smtp.Connect("127.0.0.1", this.smtpPort, SecureSocketOptions.None)).StatusCode);
        using var pop = Client(new Pop3Client());
        // POP3 refuses with a protocol error rather than an SMTP-style status code.
        Assert.Throws<Pop3ProtocolException>(() => pop.Connect("127.0.0.1", this.popPort, SecureSocketOptions.None));
    }
}
