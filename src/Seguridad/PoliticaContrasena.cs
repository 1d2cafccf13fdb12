namespace zensaLix.Comun.Seguridad;

/// <summary>Política de contraseñas del módulo (validador puro, sin estado).</summary>
public static class PoliticaContrasena
{
    /// <summary>
    /// Regla para el acceso permanente: 8+ caracteres, mayúscula, minúscula y carácter especial.
    /// </summary>
    /// <param name="clave">Contraseña propuesta.</param>
    /// <returns>null si es válida; si no, el motivo para mostrar al usuario.</returns>
    public static string? ValidarPermanente(string clave)
    {
        if (string.IsNullOrEmpty(clave) || clave.Length < 8)
        {
            return "Debe tener al menos 8 caracteres.";
        }
        // char.IsUpper and char.IsLower accept cased letters from any alphabet, not only ASCII.
        if (!clave.Any(char.IsUpper))
        {
            return "Debe tener al menos una mayúscula.";
        }
        if (!clave.Any(char.IsLower))
        {
            return "Debe tener al menos una minúscula.";
        }
        // Special means neither letter, digit nor whitespace; spaces count toward the length but
        // not as a special character.
        if (!clave.Any(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c)))
        {
            return "Debe tener al menos un carácter especial.";
        }
        return null;
    }
}
