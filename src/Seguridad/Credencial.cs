using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace zensaLix.Comun.Seguridad;

/// <summary>
/// Credencial de acceso remoto: salt + clave derivada con Argon2id y prueba
/// challenge-response por HMAC.
/// </summary>
/// <remarks>
/// Los parámetros de Argon2 van en la credencial serializada y se leen de vuelta.
/// </remarks>
public sealed class Credencial
{
    /// <summary>32 MiB de memoria.</summary>
    public const int MemoriaPorDefectoKiB = 32 * 1024;
    /// <summary>
    /// Crear uses these defaults; a stored credential keeps whatever parameters it was serialized
    /// with.
    /// </summary>
    public const int IteracionesPorDefecto = 3;
    public const int ParalelismoPorDefecto = 1;

    // Topes de lo LEÍDO: una credencial con valores desorbitados no puede
    // colgar el proceso (iteraciones altas) ni pedir memoria sin límite.
    public const int MaxMemoriaKiB = 256 * 1024; // hasta 256 MiB
    public const int MaxIteraciones = 10;
    public const int MaxParalelismo = 8;

    /// <summary>Sal aleatoria por credencial: contraseñas iguales → claves distintas.</summary>
    public byte[] Sal { get; }

    /// <summary>Clave derivada.</summary>
    public byte[] Clave { get; }

    public int MemoriaKiB { get; }
    public int Iteraciones { get; }
    public int Paralelismo { get; }

    private Credencial(byte[] sal, byte[] clave, int m, int t, int p)
    {
        Sal = sal;
        Clave = clave;
        MemoriaKiB = m;
        Iteraciones = t;
        Paralelismo = p;
    }

    /// <summary>Crea una credencial nueva (sal aleatoria si no se indica).</summary>
    public static Credencial Crear(string contrasena, byte[]? sal = null)
    {
        // 16 random bytes when no salt is given; the same salt and password always reproduce the
        // same key.
        sal ??= RandomNumberGenerator.GetBytes(16);
        return new Credencial(sal,
            DerivarClave(contrasena, sal, MemoriaPorDefectoKiB, IteracionesPorDefecto, ParalelismoPorDefecto),
            MemoriaPorDefectoKiB, IteracionesPorDefecto, ParalelismoPorDefecto);
    }

    /// <summary>
    /// Deriva la clave (32 bytes) — cara a propósito: es lo que frena la fuerza bruta.
    /// </summary>
    public static byte[] DerivarClave(string contrasena, byte[] sal, int memoriaKiB, int iteraciones, int paralelismo)
    {
        // Parámetros fuera de las cotas se rechazan.
        if (memoriaKiB < 8 || memoriaKiB > MaxMemoriaKiB
            || iteraciones < 1 || iteraciones > MaxIteraciones
            || paralelismo < 1 || paralelismo > MaxParalelismo)
        {
            // The lower memory bound is 8 KiB. The exception names memoriaKiB even when iterations
            // or parallelism are out of range.
            throw new ArgumentOutOfRangeException(nameof(memoriaKiB), "Parámetros de Argon2 fuera de rango.");
        }
        // The password is encoded as UTF-8, so the same text gives the same bytes on every
        // platform.
        using var argon = new Argon2id(Encoding.UTF8.GetBytes(contrasena))
        {
            Salt = sal,
            MemorySize = memoriaKiB,
            Iterations = iteraciones,
            DegreeOfParallelism = paralelismo
        };
        return argon.GetBytes(32);
    }

    /// <summary>"argon2id$mem$iter$par$salBase64$claveBase64" — nunca la contraseña.</summary>
    public string Serializar()
        => $"argon2id${MemoriaKiB}${Iteraciones}${Paralelismo}${Convert.ToBase64String(Sal)}${Convert.ToBase64String(Clave)}";

    /// <summary>Lee una credencial serializada. Formato inválido → FormatException.</summary>
    public static Credencial Leer(string texto)
    {
        // Base64 never contains '$', so well-formed input splits into exactly six parts.
        // Non-numeric parameters or invalid Base64 throw FormatException; DerivarClave enforces
        // the bounds when the parameters are used.
        string[] partes = texto.Split('$');
        if (partes.Length != 6 || partes[0] != "argon2id")
        {
            throw new FormatException("Credencial mal formada.");
        }
        return new Credencial(
            Convert.FromBase64String(partes[4]), Convert.FromBase64String(partes[5]),
            int.Parse(partes[1]), int.Parse(partes[2]), int.Parse(partes[3]));
    }

    // Etiquetas fijas por rol: la prueba de un rol no sirve por el otro.
    private static readonly byte[] EtiquetaCliente = "zensaLix-auth-v1-consola"u8.ToArray();
    /// <summary>
    /// Changing either label invalidates every proof exchanged with peers that still use the old
    /// one.
    /// </summary>
    private static readonly byte[] EtiquetaServidor = "zensaLix-auth-v1-equipo"u8.ToArray();

    /// <summary>
    /// Prueba HMAC-SHA256 de un rol sobre (etiqueta, nonce del equipo, nonce de la
    /// consola, huella del certificado). Incluir la huella liga la prueba al TLS presente.
    /// </summary>
    public static byte[] Prueba(byte[] clave, bool delEquipo, byte[] nonceEquipo, byte[] nonceConsola, byte[] huellaCertificado)
    {
        // Order matters: label, equipment nonce, console nonce, certificate hash. Both sides must
        // append in this order to get matching 32-byte proofs.
        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, clave);
        hmac.AppendData(delEquipo ? EtiquetaServidor : EtiquetaCliente);
        hmac.AppendData(nonceEquipo);
        hmac.AppendData(nonceConsola);
        hmac.AppendData(huellaCertificado);
        return hmac.GetHashAndReset();
    }
}
