/*
 * Wraps a TLS stream as a session that exchanges typed frames through Marco, and lets only one
 * sender write at a time so frames never interleave. On receive, a peer closing, an I/O failure or
 * a disposed stream all yield null, so callers treat null as the end of the session. RecibirAsync
 * accepts only data frames, while RecibirMensajeAsync returns any frame with its type.
 */
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using zensaLix.Comun.Protocolo;

namespace zensaLix.Comun.Red;

/// <summary>Canal cifrado TLS con marco <c>[largo][tipo][carga]</c> y desconexión limpia.</summary>
public sealed class SesionRemota : IDisposable
{
    // Una sola escritura a la vez.
    private readonly SemaphoreSlim _escritura = new(1, 1);

    public SesionRemota(SslStream flujo, string direccionRemota, DatosTecnico? tecnico = null)
    {
        _flujo = flujo;
        DireccionRemota = direccionRemota;
        Tecnico = tecnico;
    }

    public string DireccionRemota { get; }

    /// <summary>Identificación del técnico; null si no se informó.</summary>
    public DatosTecnico? Tecnico { get; }
    public int SegundosPermiso { get; internal set; }

    public Task EnviarAsync(byte[] datos, CancellationToken ct = default)
        => EnviarAsync(TipoMensaje.Datos, datos, ct);

    public async Task EnviarAsync(TipoMensaje tipo, byte[] carga, CancellationToken ct = default)
    {
        // Waiting happens before the try, so a wait cancelled by ct throws without calling Release
        // and cannot free a slot it never took.
        await _escritura.WaitAsync(ct).ConfigureAwait(false);
        try { await Marco.EscribirAsync(_flujo, tipo, carga, ct).ConfigureAwait(false); }
        finally { _escritura.Release(); }
    }

    public Task EnviarEstadoAsync(EstadoSesion estado, CancellationToken ct = default)
        => EnviarAsync(TipoMensaje.Estado, estado.Codificar(), ct);

    /// <summary>Null si el par cerró sin avisar (desconexión limpia o caída).</summary>
    public async Task<(TipoMensaje Tipo, byte[] Carga)?> RecibirMensajeAsync(CancellationToken ct = default)
    {
        // Marco.MaxSesion caps the size of the frame accepted.
        try { return await Marco.LeerAsync(_flujo, Marco.MaxSesion, ct).ConfigureAwait(false); }
        catch (EndOfStreamException) { return null; }
        catch (System.IO.IOException) { return null; }      // TLS sin cierre de envoltura
        catch (ObjectDisposedException) { return null; }
    }

    public async Task<byte[]?> RecibirAsync(CancellationToken ct = default)
    {
        var m = await RecibirMensajeAsync(ct).ConfigureAwait(false);
        if (m is null) return null;
        // A state or other non-data frame here is a protocol error; callers that expect those must
        // use RecibirMensajeAsync.
        if (m.Value.Tipo != TipoMensaje.Datos)
            throw new ProtocoloException("Tipo de mensaje inesperado.");
        return m.Value.Carga;
    }

    public void Dispose() => _flujo.Dispose();

    private SslStream _flujo;
}
