using BrinoRia;
using BrinoRia.Enums;

// Runs the connector's local POP3 and SMTP servers for one user.
// Arguments: address pop3Port smtpPort snmpPort email PIN [None|SSL|STARTTLS]
if (args.Length < 6)
{
    Console.WriteLine("usage: address pop3Port smtpPort snmpPort email PIN [None|SSL|STARTTLS]");
    return 1;
}

MailServerSecurityMode mode = args.Length > 6 ? Enum.Parse<MailServerSecurityMode>(args[6], true) : MailServerSecurityMode.None;
SnmpClient.Configure(2, "public", int.Parse(args[3]), 1000);

// As the window does: the stored user's email and the hash of its PIN.
string email = args[4];
string storedHash = PINHash.Hash(args[5]);
MailServer.AuthenticateClientHandler = (username, password) => username == email && PINHash.Hash(password) == storedHash;

MailServer server = new MailServer();
server.Configure(args[0], int.Parse(args[1]), int.Parse(args[2]), mode, mode, null, null);
ServerResult result = server.StartServer();
Console.WriteLine($"StartServer: {result}");
if (result != ServerResult.Success)
{
    return 2;
}

Console.WriteLine("Press Enter to stop.");
Console.ReadLine();
server.StopServer();
return 0;
