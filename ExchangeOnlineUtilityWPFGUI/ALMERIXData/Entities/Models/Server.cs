using BrinoRia.Enums;

namespace ALMERIXData.Entities.Models;

/// <summary>
/// The mail server settings as stored in the local database; CertificatePassword is kept encoded.
/// </summary>
public class Server
{
    public int Id { get; set; }
    public string HostName { get; set; }
    public string IPV4Address { get; set; }
    public int? PopPortNumber { get; set; }
    public int? SmtpPortNumber { get; set; }
    public MailServerSecurityMode POP_SSL_TLS { get; set; }
    public MailServerSecurityMode SMTP_SSL_TLS { get; set; }
    public string CertificatePath { get; set; }
    public string CertificatePassword { get; set; }
}
