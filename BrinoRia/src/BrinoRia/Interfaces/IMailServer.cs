/*
 * Mail server contract: Configure takes an IP, POP and SMTP ports, their security modes and
 * certificate details; StartServer returns a ServerResult, while StopServer and IsRunning return
 * booleans.
 */
using BrinoRia.Enums;
using LumiSoft.Net;

namespace BrinoRia.Interfaces
{
    /// <summary>
    /// https://github.com/LumiSoftOy/LumiSoft.Net
    /// </summary>
    public interface IMailServer
    {
        void Configure(string ip, int popPort, int smtpPort, MailServerSecurityMode popMode,
                    MailServerSecurityMode smtpMode, string certPath, string certPassword);
        ServerResult StartServer();
        bool StopServer();
        bool IsRunning();
    }
}
