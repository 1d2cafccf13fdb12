namespace zensaLix.Comun.Red;

/// <summary>Quién se presenta como técnico al pedir el acceso. Lo declara el
/// equipo remoto en el <c>Hola</c>, salvo que lo pruebe un certificado.</summary>
/// <param name="ConPermanente">Entró con la contraseña permanente, no con la
/// temporal.</param>
/// <param name="Verificado">La identidad la probó un certificado, no la
/// declaró el equipo.</param>
public sealed record DatosTecnico(string Nombre, string Apellido, bool ConPermanente,
    bool Verificado = false, byte[]? Foto = null)
{
    /// <summary>Nombre y apellido juntos.</summary>
    public string NombreCompleto => (Nombre + " " + Apellido).Trim();
}
