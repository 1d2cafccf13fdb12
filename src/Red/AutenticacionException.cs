using zensaLix.Comun.Protocolo;

namespace zensaLix.Comun.Red;

/// <summary>Fallo de autenticación, con su motivo y el bloqueo aplicado.</summary>
public sealed class AutenticacionException : Exception
{
    /// <summary>
    /// Motivo and SegundosBloqueo are stored unchanged so callers can show the reason and how long
    /// to wait.
    /// </summary>
    public AutenticacionException(ResultadoAuth motivo, int segundosBloqueo, string mensaje)
        : base(mensaje)
    {
        Motivo = motivo;
        SegundosBloqueo = segundosBloqueo;
    }

    /// <summary>Resultado de autenticación que provocó el fallo.</summary>
    public ResultadoAuth Motivo { get; }

    /// <summary>Segundos de bloqueo restantes.</summary>
    public int SegundosBloqueo { get; }
}
