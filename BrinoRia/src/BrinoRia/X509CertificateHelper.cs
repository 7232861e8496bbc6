/*
 * Creates a self-signed ECDSA certificate on the named curve given by the OID constant, with
 * subject CN=Self-Signed-Cert. It is signed with SHA-256, limited to digital signatures by a
 * critical key-usage extension, and valid for ten years.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BrinoRia
{
    public static class X509CertificateHelper
    {
        public static X509Certificate2 GenerateSelfSignedCertificate()
        {
            const string CURVE = "1.2.840.10045.3.1.7";
            const string CERT_NAME = "Self-Signed-Cert";

            using ECDsa ecdsa = ECDsa.Create(ECCurve.CreateFromValue(CURVE));
            CertificateRequest request = new CertificateRequest($"CN={CERT_NAME}", ecdsa, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));

            // Starting validity one day back keeps the certificate valid on clocks that run
            // slightly behind.
            DateTimeOffset notBefore = DateTimeOffset.Now.AddDays(-1);
            DateTimeOffset notAfter = DateTimeOffset.Now.AddYears(10);

            X509Certificate2 certificate = request.CreateSelfSigned(notBefore, notAfter);
            // Loading the PFX export returns a new certificate object that includes the private
            // key.
            return new X509Certificate2(certificate.Export(X509ContentType.Pfx));
        }
    }

}
