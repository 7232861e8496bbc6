using System.ComponentModel.DataAnnotations;

using BrinoRia.Enums;

namespace ExchangeOnlineUtilityWPFGUI.Models;

public class ServerModel : BaseModel
{
    // Hostname for your mail server
    [Required]
    public string HostName { get; set; } = null!;

    // IPV4 Address
    [Required]
    public string IPV4Address { get; set; } = null!;

    // Port number ( using a nullable for default value)
    [Required]
    public int? PopPortNumber { get; set; }

    /// <summary>
    /// Nullable, so an unset port fails Required instead of passing as 0.
    /// </summary>
    [Required]
    public int? SmtpPortNumber { get; set; }

    /// <summary>
    /// Required never fails on a non-nullable enum; an unset mode holds the enum's default.
    /// </summary>
    [Required]
    public MailServerSecurityMode POP_SSL_TLS { get; set; }

    [Required]
    public MailServerSecurityMode SMTP_SSL_TLS { get; set; }

    [Required]
    public string CertificatePath { get; set; } = null!;

    [Required]
    public string CertificatePassword { get; set; } = null!;
}
