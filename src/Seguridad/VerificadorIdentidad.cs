/*
 * Checks that an identity message was signed with one RSA public key and, if so, turns its JSON
 * payload into a cleaned IdentidadVerificada. The constructor decodes and validates the key once.
 * Crear wraps the constructor so that a missing or unusable key gives null instead of an
 * exception. Verificar checks, in order, the signature, the payload version, the nonce, the names
 * and the photo, and returns null at the first failure.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using zensaLix.Comun.Protocolo;

namespace zensaLix.Comun.Seguridad;

/// <summary>Identidad de usuario verificada (campos limpiados y acotados).</summary>
public sealed record IdentidadVerificada(int UsuarioId, string Nombre, string Apellido, byte[]? Foto);

/// <summary>
/// Verifica identidades firmadas con una clave pública RSA. Si cualquier
/// comprobación falla, no devuelve nada.
/// </summary>
public sealed class VerificadorIdentidad
{
    /// <summary>Tamaño máximo aceptado de la foto ya decodificada.</summary>
    public const int MaxFoto = 70_000;

    /// <summary>
    /// Raw SubjectPublicKeyInfo bytes. Each Verificar call imports them into a new RSA instance, so
    /// no RSA object is shared between calls.
    /// </summary>
    private readonly byte[] _clavePublica;

    /// <summary>La clave debe ser Base64 de un SubjectPublicKeyInfo RSA válido.</summary>
    public VerificadorIdentidad(string clavePublicaBase64)
    {
        _clavePublica = Convert.FromBase64String(clavePublicaBase64);
        using var probe = RSA.Create();
        probe.ImportSubjectPublicKeyInfo(_clavePublica, out _); // falla rápido si no es SPKI RSA
    }

    /// <summary>Crea el verificador o null si la clave falta o no sirve.</summary>
    public static VerificadorIdentidad? Crear(string? clavePublicaBase64)
    {
        if (string.IsNullOrWhiteSpace(clavePublicaBase64))
        {
            return null;
        }
        try
        {
            return new VerificadorIdentidad(clavePublicaBase64);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Firma RSA/SHA-256 del payload + nonce coincidente con el esperado
    /// (anti-replay) o null. Se limpian los caracteres de control de los campos,
    /// se acotan a 100 y la foto debe ser JPEG ≤ <see cref="MaxFoto"/>.
    /// </summary>
    public IdentidadVerificada? Verificar(IdentidadMsg msg, byte[] nonceEsperado)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(_clavePublica, out _);
            // The signature covers the exact payload bytes, so it is checked before any JSON
            // parsing, and changing any byte makes it fail.
            if (!rsa.VerifyData(msg.Payload, msg.Firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return null;
            }

            var datos = System.Text.Json.Nodes.JsonNode.Parse(Encoding.UTF8.GetString(msg.Payload));
            // Only payload version 1 is accepted. A missing "v" gives null, which is not equal to
            // 1.
            if (datos == null || datos["v"]?.GetValue<int>() != 1)
            {
                return null;
            }
            // Comparing in fixed time against the caller's nonce ties the signature to this
            // exchange. A missing nonce decodes to an empty array, which fails against any
            // non-empty expected nonce.
            if (!CryptographicOperations.FixedTimeEquals(
                    Convert.FromBase64String(datos["nonce"]?.GetValue<string>() ?? ""), nonceEsperado))
            {
                return null;
            }

            string nombre = Limpiar(datos["nombre"]?.GetValue<string>());
            string apellido = Limpiar(datos["apellido"]?.GetValue<string>());
            // At least one of the two names must remain after cleaning.
            if (nombre.Length == 0 && apellido.Length == 0)
            {
                return null;
            }

            byte[]? foto = null;
            string fotoB64 = datos["foto"]?.GetValue<string>() ?? "";
            if (fotoB64.Length > 0)
            {
                // A photo that is too large or lacks the JPEG header is dropped, but the identity
                // is still accepted.
                byte[] bytes = Convert.FromBase64String(fotoB64);
                // Se exige tamaño acotado y cabecera JPEG.
                if (bytes.Length is > 3 and <= MaxFoto
                    && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
                {
                    foto = bytes;
                }
            }

            // A missing "uid" yields 0.
            return new IdentidadVerificada(datos["uid"]?.GetValue<int>() ?? 0, nombre, apellido, foto);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException
            or InvalidOperationException or ArgumentException)
        {
            // Malformed Base64, a JSON value of the wrong type, and key or signature errors all
            // end here as null.
            return null;
        }
    }

    private static string Limpiar(string? s)
    {
        // Removes every control character, including newlines and tabs, then trims and keeps at
        // most the first 100 UTF-16 code units. For example, " Ana\n " becomes "Ana".
        string soloPrintable = new((s ?? "").Where(c => !char.IsControl(c)).ToArray());
        string recortado = soloPrintable.Trim();
        return recortado.Length <= 100 ? recortado : recortado[..100];
    }
}
