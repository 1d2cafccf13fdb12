using System.Security.Cryptography;

namespace zensaLix.Comun.Seguridad;

/// <summary>Contraseñas temporales aleatorias del módulo.</summary>
public static class GeneradorContrasenas
{
    // Sin caracteres ambiguos (0/O, 1/l/I) para que el dictado sea fiable.
    private const string Alfabeto = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";

    /// <summary>Contraseña temporal aleatoria del largo indicado.</summary>
    public static string Temporal(int largo = 10)
        => RandomNumberGenerator.GetString(Alfabeto, largo);
}
