using zensaLix.Comun.Protocolo;

namespace zensaLix.Comun.Red;

/// <summary>Conexión rechazada, con su código de estado.</summary>
public sealed class ConexionRechazadaException : Exception
{
    /// <summary>
    /// Only SinRespuesta gets the no-answer message; every other code is reported as an outright
    /// rejection.
    /// </summary>
    public ConexionRechazadaException(CodigoEstado codigo)
        : base(codigo == CodigoEstado.SinRespuesta
            ? "El equipo no respondió a la solicitud de acceso."
            : "El equipo rechazó la conexión.")
    {
        Codigo = codigo;
    }

    /// <summary>Código de estado del rechazo.</summary>
    public CodigoEstado Codigo { get; }
}
