// Stand-in for tests: the CA, the localhost certificate and the CA's CRL of the Exchange Online mail stand-ins.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ExchangeOnline;

/// <summary>
/// A CA put in the current user's Root store (taken out again on Dispose) and a certificate for
/// localhost / 127.0.0.1 signed by it, whose CRL distribution point is crlUrl.
/// </summary>
internal sealed class Certificates : IDisposable
{
    public X509Certificate2 Ca { get; }
    public X509Certificate2 Leaf { get; }
    public byte[] Crl { get; }

    public Certificates(string crlUrl)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        using ECDsa caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A new CA name each time, so no CRL cached for an earlier CA is taken for this one.
        var caRequest = new CertificateRequest("CN=Exchange Online stand-in CA " + Guid.NewGuid().ToString("N"), caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        using X509Certificate2 ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));

        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { crlUrl }));
        byte[] serial = RandomNumberGenerator.GetBytes(8);
        serial[0] &= 0x7F;
        using X509Certificate2 signed = request.Create(ca, now.AddDays(-1), now.AddDays(29), serial);
        using X509Certificate2 withKey = signed.CopyWithPrivateKey(key);
        // Through PFX so the key is a stored one that SslStream can use as a server.
        this.Leaf = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
        this.Crl = new CertificateRevocationListBuilder().Build(ca, 1, now.AddDays(7), HashAlgorithmName.SHA256, null, now.AddMinutes(-5));

        this.Ca = X509CertificateLoader.LoadCertificate(ca.RawData);
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(this.Ca);
    }

    public void Dispose()
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(this.Ca);
        this.Leaf.Dispose();
        this.Ca.Dispose();
    }
}
