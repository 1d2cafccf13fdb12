using System.Linq;

namespace zensaLix.Comun.Red;

/// <summary>
/// Dirección de relay en forma de texto: <c>host</c> (puerto por defecto) o
/// <c>host:puerto</c>. Puerto por defecto 8443.
/// </summary>
public readonly record struct DireccionConexion(string Host, int Puerto)
{
    /// <summary>Puerto asignado cuando se teclea solo el host.</summary>
    public const int PuertoPorDefecto = 8443;

    public static bool TryParse(string? texto, out DireccionConexion direccion)
    {
        direccion = default;
        texto = texto?.Trim();
        if (string.IsNullOrEmpty(texto))
        {
            return false;
        }

        string host = texto;
        int puerto = PuertoPorDefecto;

        // Solo se trata como puerto cuando hay exactamente un ':'
        // ("IPv4:puerto" o "nombre:puerto"); las IPv6 se dejan enteras como host.
        int separador = texto.LastIndexOf(':');
        if (separador >= 0 && texto.IndexOf(':') == separador)
        {
            host = texto[..separador];
            // A non-numeric port, or one outside 1–65535, fails the whole parse instead of falling
            // back to the default.
            bool ok = int.TryParse(texto[(separador + 1)..], out puerto) && puerto is >= 1 and <= 65535;
            if (!ok)
            {
                return false;
            }
        }

        // Catches ":9000", whose host is empty, and hosts with inner spaces.
        if (host.Length == 0 || host.Any(char.IsWhiteSpace))
        {
            return false;
        }
        direccion = new DireccionConexion(host, puerto);
        return true;
    }
}
