using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace LumiSoft.Net.TCP
{
    #region enum TCP_Server_Status

    /// <summary>
    ///  Start status of a TCP server.
    /// </summary>
    public enum TCP_Server_Status
    {
        /// <summary>
        ///  SUCCESS
        /// </summary>
        SUCCESS, // probably not useful but allows the return value can be the same...

        /// <summary>
        ///  HOSTNAME
        /// </summary>
        ERROR_HOSTNAME,

        /// <summary>
        ///  PORT
        /// </summary>
        ERROR_PORT,

        /// <summary>
        ///  ERROR OTHER
        /// </summary>
        ERROR_OTHER
    }

    #endregion
}
