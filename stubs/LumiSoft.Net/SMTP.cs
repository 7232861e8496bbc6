// Replacement for LumiSoft.Net (not served): SMTP server session (EHLO, STARTTLS, AUTH, MAIL, RCPT, DATA).
using System.Security.Principal;
using System.Text.RegularExpressions;
using LumiSoft.Net.TCP;

namespace LumiSoft.Net.SMTP.Server
{
    /// <summary>
    /// Runs an SMTP session in one command loop. Started may refuse the greeting. STARTTLS and
    /// AUTH, which goes through the SASL mechanisms in Authentications, change the connection and
    /// the identity. MAIL and RCPT build a transaction, and DATA asks GetMessageStream for a
    /// stream, writes the un-stuffed lines into it and lets MessageStoringCompleted set the final
    /// reply. A connection that drops during AUTH or DATA ends the loop, and during DATA it also
    /// raises MessageStoringCanceled.
    /// </summary>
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
        internal SMTP_e_MessageStored(Stream stream, SMTP_Reply reply) { Stream = stream; Reply = reply; }
        public Stream Stream { get; }
        /// <summary>Starts as 250; the handler may replace it with an error.</summary>
        public SMTP_Reply Reply { get; set; }
    }

    public class SMTP_Session : TCP_ServerSession
    {
        private static readonly Regex s_Path = new Regex(@"^(FROM|TO):\s*<([^>]*)>", RegexOptions.IgnoreCase);
        private readonly List<SMTP_RcptTo> m_pTo = new List<SMTP_RcptTo>();
        private string m_MailFrom;

        public Dictionary<string, AUTH.AUTH_SASL_ServerMechanism> Authentications { get; } = new Dictionary<string, AUTH.AUTH_SASL_ServerMechanism>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Recipients of the current mail transaction.</summary>
        public SMTP_RcptTo[] To
        {
            get { lock (m_pTo) { return m_pTo.ToArray(); } }
        }
        public event EventHandler<SMTP_e_Started> Started;
        public event EventHandler<SMTP_e_Message> GetMessageStream;
        public event EventHandler MessageStoringCanceled;
        public event EventHandler<SMTP_e_MessageStored> MessageStoringCompleted;

        internal override void OnRun()
        {
            SMTP_e_Started started = new SMTP_e_Started { Reply = new SMTP_Reply(220, (Server as SMTP_Server)?.GreetingText) };
            Started?.Invoke(this, started);
            if (started.Reply.ReplyCode != 220)
            {
                WriteLine(started.Reply.ReplyCode + " " + started.Reply.Text);
                return;
            }
            WriteLine("220 " + HostName + " " + started.Reply.Text);

            string line;
            while ((line = ReadLine()) != null)
            {
                SplitCommand(line, out string command, out string args);
                switch (command)
                {
                    case "EHLO":
                        ResetTransaction();
                        List<string> lines = new List<string> { HostName + " Hello " + args };
                        if (BindInfo.SslMode == SslMode.TLS && !IsSecure)
                        {
                            lines.Add("STARTTLS");
                        }
                        if (Authentications.Count > 0)
                        {
                            lines.Add("AUTH " + string.Join(" ", Authentications.Keys));
                        }
                        lines.Add("8BITMIME");
                        WriteLine(string.Join("\r\n", lines.Select((l, i) => (i < lines.Count - 1 ? "250-" : "250 ") + l)));
                        break;
                    case "HELO":
                        ResetTransaction();
                        WriteLine("250 " + HostName + " Hello " + args);
                        break;
                    case "STARTTLS":
                        if (BindInfo.SslMode != SslMode.TLS || IsSecure)
                        {
                            WriteLine("503 TLS not available");
                            break;
                        }
                        WriteLine("220 Ready to start TLS");
                        SwitchToSecure();
                        ResetTransaction();
                        AuthenticatedUserIdentity = null;
                        break;
                    case "AUTH":
                        if (!Auth(args))
                        {
                            return;
                        }
                        break;
                    case "MAIL":
                        Match from = s_Path.Match(args);
                        if (m_MailFrom != null)
                        {
                            WriteLine("503 Nested MAIL command");
                        }
                        else if (!from.Success || from.Groups[1].Value.ToUpperInvariant() != "FROM")
                        {
                            WriteLine("501 Syntax: MAIL FROM:<address>");
                        }
                        else
                        {
                            ResetTransaction();
                            m_MailFrom = from.Groups[2].Value;
                            WriteLine("250 OK");
                        }
                        break;
                    case "RCPT":
                        Match to = s_Path.Match(args);
                        if (m_MailFrom == null)
                        {
                            WriteLine("503 Need MAIL command");
                        }
                        else if (!to.Success || to.Groups[1].Value.ToUpperInvariant() != "TO")
                        {
                            WriteLine("501 Syntax: RCPT TO:<address>");
                        }
                        else
                        {
                            // Every well-formed RCPT is accepted here, because no event lets a
                            // handler refuse a sender or recipient the way LumiSoft.Net's MailFrom
                            // and RcptTo events do.
                            lock (m_pTo) { m_pTo.Add(new SMTP_RcptTo(to.Groups[2].Value)); }
                            WriteLine("250 OK");
                        }
                        break;
                    case "DATA":
                        if (!Data())
                        {
                            return;
                        }
                        break;
                    case "RSET":
                        ResetTransaction();
                        WriteLine("250 OK");
                        break;
                    case "NOOP":
                        WriteLine("250 OK");
                        break;
                    case "QUIT":
                        WriteLine("221 " + HostName + " Service closing transmission channel");
                        return;
                    case "VRFY":
                    case "EXPN":
                    case "TURN":
                        WriteLine("502 Command not implemented");
                        break;
                    default:
                        WriteLine("500 Command unrecognized");
                        break;
                }
            }
        }

        private void ResetTransaction()
        {
            m_MailFrom = null;
            lock (m_pTo) { m_pTo.Clear(); }
        }

        /// <summary>Runs an AUTH exchange; false when the connection ended.</summary>
        private bool Auth(string args)
        {
            SplitCommand(args, out string name, out string initial);
            if (AuthenticatedUserIdentity != null)
            {
                WriteLine("503 Already authenticated");
                return true;
            }
            if (!Authentications.TryGetValue(name, out AUTH.AUTH_SASL_ServerMechanism mechanism))
            {
                WriteLine("504 Unrecognized authentication type");
                return true;
            }
            mechanism.Reset();
            byte[] response = null;
            string text = initial.Length > 0 ? initial : null;
            while (true)
            {
                if (text == "*")
                {
                    WriteLine("501 Authentication canceled");
                    return true;
                }
                try
                {
                    response = text == null ? null : text == "=" ? Array.Empty<byte>() : Convert.FromBase64String(text);
                }
                catch (FormatException)
                {
                    WriteLine("501 Invalid base64 data");
                    return true;
                }
                byte[] challenge = mechanism.Continue(response);
                if (mechanism.IsCompleted)
                {
                    break;
                }
                WriteLine("334 " + Convert.ToBase64String(challenge ?? Array.Empty<byte>()));
                if ((text = ReadLine()) == null)
                {
                    return false;
                }
            }
            if (!mechanism.IsAuthenticated)
            {
                WriteLine("535 Authentication failed");
                return true;
            }
            AuthenticatedUserIdentity = new GenericIdentity(mechanism.UserName, mechanism.Name);
            WriteLine("235 Authentication succeeded");
            return true;
        }

        /// <summary>Receives a message; false when the connection ended.</summary>
        private bool Data()
        {
            if (m_MailFrom == null || To.Length == 0)
            {
                WriteLine("503 Need MAIL and RCPT commands");
                return true;
            }
            SMTP_e_Message e = new SMTP_e_Message();
            GetMessageStream?.Invoke(this, e);
            if (e.Stream == null)
            {
                ResetTransaction();
                WriteLine("554 Transaction failed");
                return true;
            }
            WriteLine("354 Start mail input; end with <CRLF>.<CRLF>");
            byte[] crlf = { (byte)'\r', (byte)'\n' };
            while (true)
            {
                byte[] line = ReadLineBytes();
                if (line == null)
                {
                    MessageStoringCanceled?.Invoke(this, EventArgs.Empty);
                    return false;
                }
                if (line.Length == 1 && line[0] == '.')
                {
                    break;
                }
                int skip = line.Length > 0 && line[0] == '.' ? 1 : 0;
                e.Stream.Write(line, skip, line.Length - skip);
                e.Stream.Write(crlf, 0, 2);
            }
            SMTP_e_MessageStored stored = new SMTP_e_MessageStored(e.Stream, new SMTP_Reply(250, "OK"));
            MessageStoringCompleted?.Invoke(this, stored);
            m_MailFrom = null;
            WriteLine(stored.Reply.ReplyCode + " " + stored.Reply.Text);
            return true;
        }
    }

    public class SMTP_Server : TCP_Server<SMTP_Session>
    {
        public string GreetingText { get; set; } = "Service ready";
    }
}
