using System.Net;
using ALMERIXData.Entities.Models;
using BrinoRia.Enums;

namespace ALMERIXData.Service;

/// <summary>
/// Generates stand-in records for a database that has none, in the file that ConnectionString
/// names (the same as ConnectionStrings.LocalDataBase).
/// </summary>
public static class DataMocker
{
    public static string ConnectionString { get; set; }

    public static void InsertMocks(Type type)
    {
        if (type == typeof(Server))
        {
            new EntityService<Server>(ConnectionString).Insert(new Server()
            {
                HostName = Dns.GetHostName(),
                IPV4Address = IPAddress.Loopback.ToString(),
                PopPortNumber = 995,
                SmtpPortNumber = 587,
                POP_SSL_TLS = MailServerSecurityMode.SSL,
                SMTP_SSL_TLS = MailServerSecurityMode.SSL,
                CertificatePath = null,
                CertificatePassword = null
            });
        }
    }
}
