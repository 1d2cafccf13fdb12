using System.IO;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace zensaLix.Comun.Seguridad;

/// <summary>Certificados X.509 del módulo: autofirmados y TLS local.</summary>
public static class CertificadoLocal
{
    /// <summary>
    /// Certificado autofirmado con clave privada EXPORTABLE. El exportable importa:
    /// SslStream necesita material propio en PKCS#12.
    /// </summary>
    public static X509Certificate2 CrearAutofirmado()
    {
        // The P-256 key is disposed on return; the certificate that is returned gets its key from
        // the exported PFX.
        using var clave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var solicitud = new CertificateRequest("CN=zensaLix Remoto", clave, HashAlgorithmName.SHA256);
        // Validity starts one day back so small clock differences between peers do not make the
        // certificate not yet valid; it lasts one year.
        using var sinClavePrivada = solicitud.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

        // Round-trip por PKCS#12: la clave vuelve con conjunto de claves propio,
        // que es lo que SslStream consume.
        return X509CertificateLoader.LoadPkcs12(
            sinClavePrivada.Export(X509ContentType.Pfx), password: null,
            keyStorageFlags: X509KeyStorageFlags.DefaultKeySet);
    }

    /// <summary>Huella para el fijado (pin): SHA-256 del DER.</summary>
    public static byte[] Huella(X509Certificate certificado)
        => SHA256.HashData(certificado.GetRawCertData());
}
