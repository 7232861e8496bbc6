using System;
using System.Security.Cryptography.X509Certificates;

namespace BrinoRia.Enums
{
    /// <summary>
    /// ServerResult Enum for Start and Stop Status/Actions
    /// </summary>
    public enum ServerResult
    {
        /// <summary>
        /// E.g. Success,
        /// </summary>
        Success, // This value is always 0.
        /// <summary>
        /// E.g. POP3PortInUse,
        /// </summary>
        POP3PortInUse,
        /// <summary>
        /// E.g. SMTPPortInUse,
        /// </summary>
        SMTPPortInUse,
        /// <summary>
        /// E.g. WrongAddress,
        /// </summary>
        WrongAddress,
        /// <summary>
        /// E.g. NotConfigured,
        /// </summary>
        NotConfigured,
        /// <summary>
        /// E.g. TLSCertificate,
        /// </summary>
        TLSCertificate,
        /// <summary>
        /// E.g. OtherError
        /// </summary>
        OtherError,
    }
}
