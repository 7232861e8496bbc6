// Replacement for LumiSoft.Net (not served): POP3 server session (USER/PASS, STLS, mailbox commands by event).
using System.Security.Principal;
using System.Text;
using LumiSoft.Net.TCP;

namespace LumiSoft.Net.POP3.Server
{
    /// <summary>
    /// Runs a POP3 session. CAPA, STLS and USER/PASS are handled in the session itself, and the
    /// Authenticate event decides the sign-in. After that, each mailbox command goes to the single
    /// MailboxCommand handler, and the session writes back its Response and its Lines or Data,
    /// dot-stuffed and ended by a lone dot. LumiSoft.Net's own session raises separate events for
    /// the mailbox operations instead.
    /// </summary>
    public class POP3_e_Started : EventArgs
    {
        /// <summary>Starts as the +OK greeting; a -ERR response refuses the session.</summary>
        public string Response { get; set; }
    }

    public class POP3_e_Authenticate : EventArgs
    {
        internal POP3_e_Authenticate(string user, string password) { User = user; Password = password; }
        public string User { get; }
        public string Password { get; }
        public bool IsAuthenticated { get; set; }
    }

    /// <summary>
    /// A mailbox command of a signed-in session: STAT, LIST, UIDL, RETR, TOP, DELE or QUIT.
    /// </summary>
    public class POP3_e_MailboxCommand : EventArgs
    {
        internal POP3_e_MailboxCommand(string command, string[] arguments) { Command = command; Arguments = arguments; }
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

        internal override void OnRun()
        {
            POP3_e_Started started = new POP3_e_Started { Response = "+OK " + (Server as POP3_Server)?.GreetingText };
            Started?.Invoke(this, started);
            WriteLine(started.Response);
            if (started.Response.StartsWith("-ERR"))
            {
                return;
            }

            string user = null;
            string line;
            while ((line = ReadLine()) != null)
            {
                SplitCommand(line, out string command, out string args);
                if (command == "CAPA")
                {
                    bool stls = BindInfo.SslMode == SslMode.TLS && !IsSecure;
                    WriteLine("+OK Capability list follows\r\nUSER\r\nUIDL\r\nTOP\r\n" + (stls ? "STLS\r\n" : "") + ".");
                }
                else if (AuthenticatedUserIdentity == null)
                {
                    switch (command)
                    {
                        case "STLS":
                            if (BindInfo.SslMode != SslMode.TLS || IsSecure)
                            {
                                WriteLine("-ERR TLS not available");
                                break;
                            }
                            WriteLine("+OK Begin TLS negotiation");
                            SwitchToSecure();
                            user = null;
                            break;
                        case "USER":
                            user = args.Length > 0 ? args : null;
                            WriteLine(user != null ? "+OK" : "-ERR Syntax: USER name");
                            break;
                        case "PASS":
                            if (user == null)
                            {
                                WriteLine("-ERR USER first");
                                break;
                            }
                            POP3_e_Authenticate e = new POP3_e_Authenticate(user, args);
                            Authenticate?.Invoke(this, e);
                            if (e.IsAuthenticated)
                            {
                                AuthenticatedUserIdentity = new GenericIdentity(user, "USER");
                                WriteLine("+OK Signed in");
                            }
                            else
                            {
                                user = null;
                                WriteLine("-ERR Authentication failed");
                            }
                            break;
                        case "QUIT":
                            WriteLine("+OK");
                            return;
                        default:
                            WriteLine("-ERR Not signed in");
                            break;
                    }
                }
                else if (command is "STAT" or "LIST" or "UIDL" or "RETR" or "TOP" or "DELE" or "NOOP" or "RSET" or "QUIT")
                {
                    POP3_e_MailboxCommand e = new POP3_e_MailboxCommand(command, args.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    MailboxCommand?.Invoke(this, e);
                    SendResponse(e);
                    if (command == "QUIT")
                    {
                        return;
                    }
                }
                else
                {
                    WriteLine("-ERR Command unrecognized");
                }
            }
        }

        /// <summary>Sends the handler's answer: status line, then listing lines or dot-stuffed data.</summary>
        private void SendResponse(POP3_e_MailboxCommand e)
        {
            // A handler that leaves Response null gets +OK for NOOP, RSET and QUIT, and -ERR for
            // the other commands.
            string response = e.Response ?? (e.Command is "NOOP" or "RSET" or "QUIT" ? "+OK" : "-ERR Command failed");
            MemoryStream output = new MemoryStream();
            output.Write(Encoding.UTF8.GetBytes(response + "\r\n"));
            if (response.StartsWith("+OK") && (e.Lines != null || e.Data != null))
            {
                foreach (string line in e.Lines ?? new List<string>())
                {
                    WriteStuffed(output, Encoding.UTF8.GetBytes(line));
                }
                MemoryStream data = new MemoryStream();
                e.Data?.CopyTo(data);
                byte[] bytes = data.ToArray();
                // Line by line, so that bare LF ends become CRLF and the last line gets its CRLF.
                for (int start = 0; start < bytes.Length;)
                {
                    int end = Array.IndexOf(bytes, (byte)'\n', start);
                    end = end < 0 ? bytes.Length : end;
                    WriteStuffed(output, bytes[start..(end > start && bytes[end - 1] == '\r' ? end - 1 : end)]);
                    start = end + 1;
                }
                output.Write(Encoding.ASCII.GetBytes(".\r\n"));
            }
            e.Data?.Dispose();
            Write(output.ToArray());
        }

        private static void WriteStuffed(MemoryStream output, byte[] line)
        {
            if (line.Length > 0 && line[0] == '.')
            {
                output.WriteByte((byte)'.');
            }
            output.Write(line);
            output.Write(Encoding.ASCII.GetBytes("\r\n"));
        }
    }

    public class POP3_Server : TCP_Server<POP3_Session>
    {
        public string GreetingText { get; set; } = "POP3 server ready";
    }
}
