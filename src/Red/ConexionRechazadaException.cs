using zensaLix.Comun.Protocolo;

namespace zensaLix.Comun.Red;

/// <summary>Conexión rechazada, con su código de estado.</summary>
public sealed class ConexionRechazadaException : Exception
{
    /// <summary>Código de estado del rechazo.</summary>
    public CodigoEstado Codigo { get; }
}
