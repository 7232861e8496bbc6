using System;

namespace BrinoRia.Enums
{
    /// <summary>
    /// Enum for SMTPRelayServerBase
    /// </summary>
    public enum MailServerSecurityMode
    {
        /// <summary>
        /// Value is always 0.
        /// E.g. MailServerSecurityMode.None,
        /// </summary>
        None,      // Not secure
        /// <summary>
        /// Secure Mode.
        /// E.g. MailServerSecurityMode.SSL,
        /// </summary>
        SSL,
        /// <summary>
        /// Secure mode.
        /// </summary>
        STARTTLS
    }
}
