// Stand-in for the internet (Radio Browser and radio stations) for local runs:
// the local certificate authority that signs a certificate for every host asked for.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Web;

/// <summary>
/// Plays a local certificate authority. It keeps one self-signed CA in the folder, made again when
/// it is missing or within 30 days of expiry. It signs a server certificate for any host asked for
/// and keeps one per host. Public authorities differ: they sign only for hosts whose holder they
/// have checked.
/// </summary>
internal sealed class Authority
{
    private readonly X509Certificate2 _ca;
    private readonly ConcurrentDictionary<string, X509Certificate2> _hosts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Keeps the CA in <paramref name="dir"/> (ca.pem, ca.key), made on the first run.</summary>
    public Authority(string dir)
    {
        PemPath = Path.Combine(dir, "ca.pem");
        string keyPath = Path.Combine(dir, "ca.key");
        if (File.Exists(PemPath) && File.Exists(keyPath))
        {
            _ca = X509Certificate2.CreateFromPemFile(PemPath, keyPath);
            if (_ca.NotAfter > DateTime.Now.AddDays(30))
            {
                return;
            }
        }
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Radio Web Stand-in CA, O=Local test", key,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        _ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(PemPath, _ca.ExportCertificatePem() + "\n");
    }

    /// <summary>The CA certificate in PEM, for SSL_CERT_FILE or curl's --cacert.</summary>
    public string PemPath { get; }

    /// <summary>A server certificate for <paramref name="host"/>, made once and kept.</summary>
    public X509Certificate2 For(string host) => _hosts.GetOrAdd(host, Make);

    private X509Certificate2 Make(string host)
    {
        RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_ca, true, false));
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        DateTimeOffset from = DateTimeOffset.UtcNow.AddDays(-1);
        DateTimeOffset until = new DateTimeOffset(_ca.NotAfter).AddDays(-1);
        using X509Certificate2 plain = request.Create(_ca, from, until < from.AddYears(1) ? until : from.AddYears(1), serial);
        return plain.CopyWithPrivateKey(key);
    }
}
