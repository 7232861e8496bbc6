/*
 * Each test gets a fresh instance, so the constructor registers a new Microsoft account, points
 * the static host and port fields of both relay clients at the ExchangeOnlineServers object,
 * installs a PIN-hash check as the local server's sign-in handler and starts MailServer on plain
 * connections. The tests then drive that local server with MailKit SMTP and POP3 clients, as a
 * printer would, and check what the ExchangeOnlineServers object stored or returned. Because these
 * settings are statics, the tests depend on the assembly-wide setting that runs one test at a
 * time. Dispose stops the server before it kills the SNMP agent and disposes the Exchange object.
 */
using System.Text;
using BrinoRia;
using BrinoRia.Enums;
using BrinoRia.Interfaces;
using ExchangeOnline;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace ExchangeOnlineUtility.Tests;

/// <summary>
/// A printer signed in to the local servers, relayed to the Exchange Online stand-ins as a user
/// registered through UserAuthenticator.
/// </summary>
public class RelayTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the SNMP agent is already running and
    /// SnmpClient already points at its port by the time the user is registered.
    /// </summary>
    private readonly ExchangeOnlineServers exchange = new ExchangeOnlineServers();
    private readonly PrinterAgent printer = new PrinterAgent("MFG:Jalrovik;CMD:PCL;");
    private readonly MailServer server = new MailServer();
    private readonly (int popPort, int smtpPort) ports = MailServerTests.FreeTcpPorts();
    private int popPort => this.ports.popPort;
    private int smtpPort => this.ports.smtpPort;
    private readonly RegisteredUser user;

    public RelayTests()
    {
        this.user = MicrosoftAccounts.Register("alice" + Guid.NewGuid().ToString("N")[..6] + "@contoso.test", "Alice Smith").GetAwaiter().GetResult();
        // These are static fields shared by every relay client, so each test resets them to the
        // ports of its own ExchangeOnlineServers instance.
        MicrosoftOauthSMTPRelayClient.Office365Host = "localhost";
        MicrosoftOauthSMTPRelayClient.SmtpPort = this.exchange.SmtpPort;
        MicrosoftOauthPOP3RelayClient.POP3_HOST = "localhost";
        MicrosoftOauthPOP3RelayClient.DEFAULT_POP3_PORT = this.exchange.Pop3Port;
        // As the window does; "nobody" is stored but has no Microsoft account.
        var stored = new Dictionary<string, string> { [this.user.email] = this.user.hashPIN, ["nobody@contoso.test"] = PINHash.Hash("NOBODYPIN0000000") };
        // Only the hash is kept, so the handler hashes the PIN it is given and compares the two
        // hashes; an unknown username fails at TryGetValue. "nobody" passes this check, and its
        // relay fails later.
        MailServer.AuthenticateClientHandler = (username, password) => stored.TryGetValue(username, out string hash) && PINHash.Hash(password) == hash;
        this.server.Configure("127.0.0.1", this.popPort, this.smtpPort, MailServerSecurityMode.None, MailServerSecurityMode.None, null, null);
        // A failed start stops the fixture here instead of surfacing later as a connection error.
        Assert.Equal(ServerResult.Success, this.server.StartServer());
        this.exchange.AddMailbox(this.user.email);
        this.exchange.AddMailbox("bob@contoso.test");
        this.exchange.AddMailbox("carol@contoso.test");
    }

    public void Dispose()
    {
        this.server.StopServer();
        this.printer.Dispose();
        this.exchange.Dispose();
    }

    /// <summary>
    /// The caller owns the returned client and must dispose it.
    /// </summary>
    private SmtpClient SignedInSmtp(string email, string pin)
    {
        var smtp = MailServerTests.Client(new SmtpClient());
        smtp.Connect("127.0.0.1", this.smtpPort, SecureSocketOptions.None);
        smtp.Authenticate(email, pin);
        return smtp;
    }

    private static MimeMessage Message(string from, params string[] to)
    {
        // The lines that start with a dot exercise SMTP dot-stuffing: a sender doubles a leading
        // dot on the wire and the receiver strips it. If either hop got this wrong, the byte
        // comparison in PrinterMailReachesEveryRecipientUnchanged would fail.
        var body = new BodyBuilder { TextBody = "Scanned document\r\n.a line that starts with a dot\r\n..and two\r\n" };
        body.Attachments.Add("scan.pdf", Encoding.ASCII.GetBytes("%PDF-1.4 scan"));
        var message = new MimeMessage { Subject = "Scan", Body = body.ToMessageBody() };
        message.From.Add(MailboxAddress.Parse(from));
        to.ToList().ForEach(t => message.To.Add(MailboxAddress.Parse(t)));
        return message;
    }

    /// <summary>
    /// Serializes with CRLF line endings so the result can be compared byte for byte with the raw
    /// data stored by ExchangeOnlineServers.
    /// </summary>
    private static string Text(MimeMessage message)
    {
        using var stream = new MemoryStream();
        var options = FormatOptions.Default.Clone();
        options.NewLineFormat = NewLineFormat.Dos;
        message.WriteTo(options, stream);
        return Encoding.ASCII.GetString(stream.ToArray());
    }

    /// <summary>
    /// Each security mode is paired with a SASL mechanism that the server must advertise in that
    /// mode.
    /// </summary>
    [Theory]
    [InlineData(MailServerSecurityMode.None, "PLAIN")]
    [InlineData(MailServerSecurityMode.SSL, "LOGIN")]
    [InlineData(MailServerSecurityMode.STARTTLS, "PLAIN")]
    public void PrinterSignsInWithItsPIN(MailServerSecurityMode mode, string mechanism)
    {
        // The constructor started the server in plain mode, so it is restarted with the mode under
        // test.
        this.server.StopServer();
        this.server.Configure("127.0.0.1", this.popPort, this.smtpPort, mode, mode, null, null);
        Assert.Equal(ServerResult.Success, this.server.StartServer());
        // Maps the modes as follows: None to None, SSL to SslOnConnect (TLS from the first byte)
        // and STARTTLS to StartTls (upgrade after connecting).
        var options = (SecureSocketOptions)(mode == MailServerSecurityMode.None ? SecureSocketOptions.None : mode == MailServerSecurityMode.SSL ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls);

        using var smtp = MailServerTests.Client(new SmtpClient());
        smtp.Connect("127.0.0.1", this.smtpPort, options);
        Assert.Contains(mechanism, smtp.AuthenticationMechanisms);
        // The wrong PIN is tried first, which also shows that a rejected attempt leaves the
        // session open for another try.
        SaslMechanism wrong = mechanism == "PLAIN" ? new SaslMechanismPlain(this.user.email, "WRONGPIN00000000") : new SaslMechanismLogin(this.user.email, "WRONGPIN00000000");
        Assert.Throws<AuthenticationException>(() => smtp.Authenticate(wrong));
        smtp.Authenticate(mechanism == "PLAIN" ? new SaslMechanismPlain(this.user.email, this.user.PIN) : new SaslMechanismLogin(this.user.email, this.user.PIN));
        Assert.True(smtp.IsAuthenticated);

        using var pop = MailServerTests.Client(new Pop3Client());
        pop.Connect("127.0.0.1", this.popPort, options);
        Assert.Throws<AuthenticationException>(() => pop.Authenticate(this.user.email, "WRONGPIN00000000"));
        pop.Authenticate(this.user.email, this.user.PIN);
        Assert.True(pop.IsAuthenticated);
    }

    [Fact]
    public void PrinterMailReachesEveryRecipientUnchanged()
    {
        // Exchange's multi-line EHLO replies may arrive in several reads.
        this.exchange.SmtpRepliesLineByLine = true;
        // Two recipients check that each one receives its own copy.
        MimeMessage sent = Message(this.user.email, "bob@contoso.test", "carol@contoso.test");
        using (var smtp = this.SignedInSmtp(this.user.email, this.user.PIN))
        {
            smtp.Send(sent);
            smtp.Disconnect(true);
        }

        foreach (string rcpt in new[] { "bob@contoso.test", "carol@contoso.test" })
        {
            // Assert.Single requires exactly one stored copy per recipient.
            var stored = Assert.Single(this.exchange.Messages(rcpt));
            Assert.Equal(this.user.email, stored.From);
            // Both sides are trimmed because only trailing line endings may differ between the
            // serialized message and the stored data.
            Assert.Equal(Text(sent).TrimEnd(), Encoding.ASCII.GetString(stored.Data).TrimEnd());
        }
    }

    [Fact]
    public void RelayFailuresReachThePrinter()
    {
        // "nobody" gets past the local PIN check but has no Microsoft account, so the relay fails
        // and the SMTP error reaches the client as SmtpCommandException.
        using (var smtp = this.SignedInSmtp("nobody@contoso.test", "NOBODYPIN0000000"))
        {
            Assert.Throws<SmtpCommandException>(() => smtp.Send(Message("nobody@contoso.test", "bob@contoso.test")));
        }
        Assert.Empty(this.exchange.Messages("bob@contoso.test"));

        using (var smtp = this.SignedInSmtp(this.user.email, this.user.PIN))
        {
            // The recipient has no mailbox in ExchangeOnlineServers, so Exchange's refusal must
            // also reach the printer.
            Assert.Throws<SmtpCommandException>(() => smtp.Send(Message(this.user.email, "stranger@elsewhere.test")));
        }
    }

    [Fact]
    public void MailboxSignInRenewsATokenThatExchangeRejects()
    {
        // A zero lifetime makes the next issued token one that Exchange refuses. The finally block
        // restores one hour because SignIn is shared by every later test.
        MicrosoftAccounts.SignIn.AccessTokenLifetime = TimeSpan.Zero;
        try
        {
            // Signing in again caches a token that MSAL takes as valid for an hour and Exchange refuses.
            MicrosoftAccounts.Register(this.user.email, "Alice Smith").GetAwaiter().GetResult();
        }
        finally
        {
            MicrosoftAccounts.SignIn.AccessTokenLifetime = TimeSpan.FromHours(1);
        }
        // A count of one at the end then proves that the POP sign-in reached the mailbox with a
        // renewed token.
        this.exchange.Deliver(this.user.email, Encoding.ASCII.GetBytes("Subject: Renewed\r\n\r\nHello\r\n"));

        using var pop = MailServerTests.Client(new Pop3Client());
        pop.Connect("127.0.0.1", this.popPort, SecureSocketOptions.None);
        pop.Authenticate(this.user.email, this.user.PIN);
        Assert.Equal(1, pop.GetMessageCount());
    }

    [Fact]
    public void PrinterReadsAndDeletesTheUsersMailbox()
    {
        byte[] first = Encoding.ASCII.GetBytes(Text(Message("bob@contoso.test", this.user.email)));
        byte[] second = Encoding.ASCII.GetBytes("Subject: Second\r\nFrom: carol@contoso.test\r\n\r\nHello\r\n");
        this.exchange.Deliver(this.user.email, first);
        this.exchange.Deliver(this.user.email, second);
        // The UIDs are captured in delivery order so they can be compared with what POP3 UIDL
        // returns.
        var uids = this.exchange.Messages(this.user.email).Select(m => m.Uid).ToList();

        using (var pop = MailServerTests.Client(new Pop3Client()))
        {
            pop.Connect("127.0.0.1", this.popPort, SecureSocketOptions.None);
            pop.Authenticate(this.user.email, this.user.PIN);
            Assert.Equal(2, pop.GetMessageCount());
            // The sizes must equal the exact byte lengths that were delivered.
            Assert.Equal(new[] { first.Length, second.Length }, pop.GetMessageSizes());
            Assert.Equal(uids, pop.GetMessageUids());
            Assert.Equal(Text(MimeMessage.Load(new MemoryStream(first))), Text(pop.GetMessage(0)));
            Assert.Equal("Second", pop.GetMessageHeaders(1)[HeaderId.Subject]);
            var top = new MemoryStream();
            // headersOnly fetches only the headers (POP3 TOP). Latin1 maps each byte to one
            // character.
            pop.GetStream(1, headersOnly: true).CopyTo(top);
            Assert.StartsWith("Subject: Second\r\n", Encoding.Latin1.GetString(top.ToArray()));
            // Disconnect(false) closes without sending QUIT. POP3 applies deletions only after
            // QUIT, so both messages must remain.
            pop.DeleteMessage(0);
            pop.Disconnect(false);
        }
        Assert.Equal(2, this.exchange.Messages(this.user.email).Count);

        using (var pop = MailServerTests.Client(new Pop3Client()))
        {
            pop.Connect("127.0.0.1", this.popPort, SecureSocketOptions.None);
            pop.Authenticate(this.user.email, this.user.PIN);
            // Index 0 is the first message again because the earlier deletion was never applied.
            // Disconnect(true) sends QUIT, which applies this deletion, so only the second UID
            // remains.
            pop.DeleteMessage(0);
            pop.Disconnect(true);
        }
        Assert.Equal(uids[1], Assert.Single(this.exchange.Messages(this.user.email)).Uid);
    }
}
