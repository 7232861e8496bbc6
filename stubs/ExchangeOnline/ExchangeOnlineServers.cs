// Stand-in for tests: small working replacements of Exchange Online's SMTP (STARTTLS) and POP3 (TLS) servers on 127.0.0.1.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace ExchangeOnline;

/// <summary>One message in a mailbox: the envelope sender, the bytes as received (CRLF line ends) and a stable UID.</summary>
public sealed record StoredMessage(string From, byte[] Data, string Uid);

/// <summary>
/// SMTP (STARTTLS, AUTH XOAUTH2) and POP3 (TLS from the first byte, AUTH XOAUTH2) over shared
/// mailboxes, plus the plain HTTP CRL that their certificate points to. Every reply goes out in one
/// write, unless SmtpRepliesLineByLine says otherwise. Tokens are checked with AccessTokens.IsValidFor.
/// </summary>
public sealed class ExchangeOnlineServers : IDisposable
{
    /// <summary>
    /// Mailboxes exist only in this object's memory, unlike Exchange Online's persistent mailboxes.
    /// </summary>
    private readonly Dictionary<string, List<StoredMessage>> mailboxes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<TcpClient> connections = new();
    private readonly TcpListener crlListener, smtpListener, pop3Listener;
    private readonly Certificates certificates;

    public int SmtpPort => ((IPEndPoint)this.smtpListener.LocalEndpoint).Port;
    public int Pop3Port => ((IPEndPoint)this.pop3Listener.LocalEndpoint).Port;

    /// <summary>When true, SMTP sends each line of a multi-line reply in a write of its own, a moment apart.</summary>
    public bool SmtpRepliesLineByLine { get; set; }

    public ExchangeOnlineServers()
    {
        this.crlListener = Listen(this.ServeCrl);
        this.certificates = new Certificates("http://127.0.0.1:" + ((IPEndPoint)this.crlListener.LocalEndpoint).Port + "/ca.crl");
        this.smtpListener = Listen(this.ServeSmtp);
        this.pop3Listener = Listen(this.ServePop3);
    }

    public void AddMailbox(string address)
    {
        lock (this.mailboxes)
        {
            this.Mailbox(address);
        }
    }

    /// <summary>Puts a message into the mailbox (made when missing), as SMTP delivery does.</summary>
    public StoredMessage Deliver(string address, byte[] message, string from = "sender@localhost")
    {
        var stored = new StoredMessage(from, message, Guid.NewGuid().ToString("N"));
        lock (this.mailboxes)
        {
            this.Mailbox(address).Add(stored);
        }
        return stored;
    }

    public IReadOnlyList<StoredMessage> Messages(string address)
    {
        lock (this.mailboxes)
        {
            return this.mailboxes.TryGetValue(address, out List<StoredMessage> list) ? list.ToArray() : Array.Empty<StoredMessage>();
        }
    }

    public void Dispose()
    {
        this.crlListener.Stop();
        this.smtpListener.Stop();
        this.pop3Listener.Stop();
        lock (this.connections)
        {
            this.connections.ForEach(c => c.Close());
        }
        this.certificates.Dispose();
    }

    private List<StoredMessage> Mailbox(string address)
    {
        if (!this.mailboxes.TryGetValue(address, out List<StoredMessage> list))
        {
            this.mailboxes[address] = list = new List<StoredMessage>();
        }
        return list;
    }

    private TcpListener Listen(Action<Stream> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                lock (this.connections)
                {
                    this.connections.Add(client);
                }
                _ = Task.Run(() =>
                {
                    try
                    {
                        serve(client.GetStream());
                    }
                    catch (Exception)
                    {
                        // A dropped or broken connection ends only its own session.
                    }
                    lock (this.connections)
                    {
                        this.connections.Remove(client);
                    }
                    client.Close();
                });
            }
        });
        return listener;
    }

    private SslStream Tls(Stream stream)
    {
        var ssl = new SslStream(stream);
        ssl.AuthenticateAsServer(this.certificates.Leaf);
        return ssl;
    }

    /// <summary>The user when the XOAUTH2 response ("user=U\x01auth=Bearer T\x01\x01", base64) carries a valid token for U, else null.</summary>
    private static string OAuthUser(string base64)
    {
        // Only tokens made by AccessTokens, which are unsigned, are accepted here; Exchange Online
        // instead validates signed access tokens from the Microsoft identity platform.
        try
        {
            string[] fields = Encoding.UTF8.GetString(Convert.FromBase64String(base64)).Split('\x01');
            string user = fields.FirstOrDefault(f => f.StartsWith("user="))?.Substring(5);
            string token = fields.FirstOrDefault(f => f.StartsWith("auth=Bearer "))?.Substring(12);
            return user != null && AccessTokens.IsValidFor(token, user) ? user : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// The CRL is served over plain HTTP by this same object. Exchange Online's certificates come
    /// from public CAs, which publish their own CRLs.
    /// </summary>
    private void ServeCrl(Stream stream)
    {
        var io = new LineIO(stream);
        string request = io.ReadLine();
        while (!string.IsNullOrEmpty(io.ReadLine()))
        {
        }
        byte[] body = request != null && request.StartsWith("GET /ca.crl ") ? this.certificates.Crl : null;
        string head = body != null ? "HTTP/1.1 200 OK\r\nContent-Type: application/pkix-crl\r\nContent-Length: " + body.Length
            : "HTTP/1.1 404 Not Found\r\nContent-Length: 0";
        io.Write(Encoding.ASCII.GetBytes(head + "\r\nConnection: close\r\n\r\n").Concat(body ?? Array.Empty<byte>()).ToArray());
    }

    private void ServeSmtp(Stream stream)
    {
        var io = new LineIO(stream) { LineByLine = this.SmtpRepliesLineByLine };
        io.Write("220 localhost Exchange Online stand-in SMTP ready");
        bool tls = false;
        string user = null, from = null, line;
        var recipients = new List<string>();
        while ((line = io.ReadLine()) != null)
        {
            string verb = line.Split(' ')[0].ToUpperInvariant(), argument = line.Substring(verb.Length).Trim();
            int open = argument.IndexOf('<'), close = argument.IndexOf('>');
            string address = open >= 0 && close > open ? argument.Substring(open + 1, close - open - 1) : null;
            if (verb == "EHLO")
            {
                from = null;
                recipients.Clear();
                // Only SIZE, 8BITMIME and then STARTTLS or AUTH XOAUTH2 are advertised, fewer
                // extensions than Exchange Online lists (it also offers PIPELINING and CHUNKING,
                // for instance). The SIZE limit is never checked in DATA.
                io.Write("250-localhost Hello [127.0.0.1]\r\n250-SIZE 157286400\r\n250-8BITMIME\r\n250 " + (tls ? "AUTH XOAUTH2" : "STARTTLS"));
            }
            else if (verb == "STARTTLS" && !tls)
            {
                io.Write("220 2.0.0 SMTP server ready");
                io.Stream = this.Tls(stream);
                tls = true;
            }
            else if (verb == "AUTH" && tls && user == null && argument.ToUpperInvariant().StartsWith("XOAUTH2"))
            {
                string response = argument.Length > 7 ? argument.Substring(7).Trim() : io.Ask("334 ");
                user = OAuthUser(response);
                io.Write(user != null ? "235 2.7.0 Authentication successful" : "535 5.7.3 Authentication unsuccessful");
            }
            else if (verb == "MAIL" && address != null)
            {
                // Once the user is authenticated, any sender address is taken. Exchange Online
                // rejects mail whose sender the signed-in user may not send as.
                from = user != null ? address : null;
                recipients.Clear();
                io.Write(user != null ? "250 2.1.0 Sender OK" : "530 5.7.57 Client not authenticated to send mail");
            }
            else if (verb == "RCPT" && from != null && address != null)
            {
                bool known;
                lock (this.mailboxes)
                {
                    // Only addresses that already have a mailbox here are accepted, while Exchange
                    // Online also takes outside recipients from an authenticated sender.
                    known = this.mailboxes.ContainsKey(address);
                }
                if (known)
                {
                    recipients.Add(address);
                }
                io.Write(known ? "250 2.1.5 Recipient OK" : "550 5.1.1 User unknown: " + address);
            }
            else if (verb == "DATA" && recipients.Count > 0)
            {
                io.Write("354 Start mail input; end with <CRLF>.<CRLF>");
                var data = new MemoryStream();
                byte[] bytes;
                while ((bytes = io.ReadBytes()) != null && !(bytes.Length == 1 && bytes[0] == '.'))
                {
                    int skip = bytes.Length > 0 && bytes[0] == '.' ? 1 : 0;
                    data.Write(bytes, skip, bytes.Length - skip);
                    data.Write("\r\n"u8);
                }
                if (bytes == null)
                {
                    return;
                }
                recipients.ForEach(r => this.Deliver(r, data.ToArray(), from));
                from = null;
                recipients.Clear();
                io.Write("250 2.6.0 Queued mail for delivery");
            }
            else if (verb == "RSET")
            {
                from = null;
                recipients.Clear();
                io.Write("250 2.0.0 Resetting");
            }
            else if (verb == "NOOP")
            {
                io.Write("250 2.0.0 OK");
            }
            else if (verb == "QUIT")
            {
                io.Write("221 2.0.0 Service closing transmission channel");
                return;
            }
            else
            {
                io.Write(verb is "EHLO" or "STARTTLS" or "AUTH" or "MAIL" or "RCPT" or "DATA" ? "503 5.5.1 Bad sequence of commands" : "500 5.3.3 Unrecognized command");
            }
        }
    }

    private void ServePop3(Stream stream)
    {
        var io = new LineIO(this.Tls(stream));
        io.Write("+OK Exchange Online stand-in POP3 ready");
        string user = null, line;
        StoredMessage[] messages = null;
        var deleted = new HashSet<int>();
        while ((line = io.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0].ToUpperInvariant() : "";
            int number = words.Length > 1 && int.TryParse(words[1], out int n) ? n : 0;
            int top = verb == "TOP" && words.Length > 2 && int.TryParse(words[2], out int t) && t >= 0 ? t : -1;
            StoredMessage message = number >= 1 && messages != null && number <= messages.Length && !deleted.Contains(number) ? messages[number - 1] : null;
            IEnumerable<int> live = Enumerable.Range(1, messages?.Length ?? 0).Where(i => !deleted.Contains(i));
            if (verb == "CAPA")
            {
                io.Write("+OK\r\nSASL XOAUTH2\r\nUIDL\r\nTOP\r\n.");
            }
            else if (verb == "NOOP")
            {
                io.Write("+OK");
            }
            else if (verb == "QUIT")
            {
                lock (this.mailboxes)
                {
                    foreach (int i in deleted)
                    {
                        this.Mailbox(user).Remove(messages[i - 1]);
                    }
                }
                io.Write("+OK POP3 server signing off.");
                return;
            }
            else if (user == null)
            {
                if (verb == "AUTH" && words.Length > 1 && words[1].ToUpperInvariant() == "XOAUTH2")
                {
                    user = OAuthUser(words.Length > 2 ? words[2] : io.Ask("+ "));
                    lock (this.mailboxes)
                    {
                        messages = user != null ? this.Mailbox(user).ToArray() : null;
                    }
                    io.Write(user != null ? "+OK User successfully authenticated." : "-ERR Authentication failure: unknown user name or bad password.");
                }
                else
                {
                    io.Write("-ERR Command is not valid in this state.");
                }
            }
            else if (verb == "STAT")
            {
                io.Write("+OK " + live.Count() + " " + live.Sum(i => (long)messages[i - 1].Data.Length));
            }
            else if ((verb == "LIST" || verb == "UIDL") && words.Length == 1)
            {
                io.Write("+OK\r\n" + string.Concat(live.Select(i => i + " " + (verb == "LIST" ? messages[i - 1].Data.Length : messages[i - 1].Uid) + "\r\n")) + ".");
            }
            else if (verb == "RSET")
            {
                deleted.Clear();
                io.Write("+OK");
            }
            else if (message == null)
            {
                io.Write(verb is "LIST" or "UIDL" or "RETR" or "TOP" or "DELE" ? "-ERR The specified message is out of range." : "-ERR Protocol error.");
            }
            else if (verb == "LIST" || verb == "UIDL")
            {
                io.Write("+OK " + number + " " + (verb == "LIST" ? message.Data.Length : message.Uid));
            }
            else if (verb == "RETR" || top >= 0)
            {
                io.Write(Encoding.ASCII.GetBytes("+OK\r\n").Concat(DotStuffed(message.Data, top)).ToArray());
            }
            else if (verb == "DELE")
            {
                deleted.Add(number);
                io.Write("+OK");
            }
            else
            {
                io.Write("-ERR Protocol error.");
            }
        }
    }

    /// <summary>
    /// The message (or its headers, the blank line and bodyLines body lines when bodyLines >= 0),
    /// dot-stuffed, ending with CRLF and the "." line.
    /// </summary>
    private static byte[] DotStuffed(byte[] data, int bodyLines)
    {
        var output = new MemoryStream();
        bool lineStart = true, body = false;
        for (int i = 0; i < data.Length; i++)
        {
            if (lineStart && bodyLines >= 0 && body && bodyLines-- == 0)
            {
                break;
            }
            if (lineStart && data[i] == '.')
            {
                output.WriteByte((byte)'.');
            }
            // A line holding only CRLF (or LF) ends the headers.
            body |= lineStart && (data[i] == '\n' || (data[i] == '\r' && i + 1 < data.Length && data[i + 1] == '\n'));
            output.WriteByte(data[i]);
            lineStart = data[i] == '\n';
        }
        if (!lineStart)
        {
            output.Write("\r\n"u8);
        }
        output.Write(".\r\n"u8);
        return output.ToArray();
    }

    /// <summary>Reads lines from a stream that STARTTLS may replace, and writes each reply in one write.</summary>
    private sealed class LineIO
    {
        private readonly byte[] buffer = new byte[16384];
        private int position, length;
        private Stream stream;

        public bool LineByLine { get; init; }

        public LineIO(Stream stream)
        {
            this.stream = stream;
        }

        public Stream Stream
        {
            set
            {
                this.stream = value;
                this.position = this.length = 0;
            }
        }

        /// <summary>One line without its CRLF (or LF), or null at the end of the stream.</summary>
        public byte[] ReadBytes()
        {
            var line = new MemoryStream();
            while (true)
            {
                if (this.position == this.length)
                {
                    this.length = this.stream.Read(this.buffer, 0, this.buffer.Length);
                    this.position = 0;
                    if (this.length == 0)
                    {
                        return null;
                    }
                }
                byte b = this.buffer[this.position++];
                if (b == '\n')
                {
                    byte[] bytes = line.ToArray();
                    return bytes.Length > 0 && bytes[^1] == '\r' ? bytes[..^1] : bytes;
                }
                line.WriteByte(b);
            }
        }

        public string ReadLine()
        {
            byte[] bytes = this.ReadBytes();
            return bytes == null ? null : Encoding.Latin1.GetString(bytes);
        }

        /// <summary>Sends a continuation prompt and returns the client's answer.</summary>
        public string Ask(string prompt)
        {
            this.Write(prompt);
            return this.ReadLine() ?? "";
        }

        public void Write(string reply)
        {
            foreach (string line in this.LineByLine ? reply.Split("\r\n") : [reply])
            {
                this.Write(Encoding.ASCII.GetBytes(line + "\r\n"));
                if (this.LineByLine)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public void Write(byte[] bytes)
        {
            this.stream.Write(bytes, 0, bytes.Length);
            this.stream.Flush();
        }
    }
}
