using System;

namespace LumiSoft.Net.SMTP
{
    #region Enum SMTP_DSN_Notify

    /// <summary>
    /// Specifies when to send DSN notification.
    /// </summary>    
    [Flags]
    public enum SMTP_DSN_Notify
    {
        /// <summary>
        /// NOTIFY specified not for this recipient.
        /// </summary>
        NotSpecified = 0,

        /// <summary>
        /// No notification must ever be generated.NOTIFY=NEVER for this recipient.
        /// </summary>
        Never = 255,

        /// <summary>
        /// Delivery was successful.
        /// </summary>
        Success = 2,

        /// <summary>
        /// Delivery failed.
        /// </summary>
        Failure = 4,

        /// <summary>
        /// Delivery is delayed.
        /// </summary>
        Delay = 8,
    }

    #endregion


    #region Enum SMTP_DSN_Ret

    /// <summary>
    /// Specifies message content that must be returned in DSN.
    /// </summary>
    public enum SMTP_DSN_Ret
    {
        /// <summary>
        /// RET not specified.
        /// </summary>
        NotSpecified,

        /// <summary>
        /// Full message must be returned.
        /// </summary>
        FullMessage,

        /// <summary>
        /// Full message headers must be returned.
        /// </summary>
        Headers = 3
    }

    #endregion
}
