using System.Text.Json.Nodes;

namespace zensaLix.Comun.Api;

/// <summary>El servidor de API rechazó una operación o falló.</summary>
/// <param name="codigo">Código HTTP de la respuesta.</param>
/// <param name="mensaje">Mensaje de la excepción.</param>
/// <param name="cuerpo">El cuerpo JSON de la respuesta, cuando lo había.</param>
public sealed class ApiException(int codigo, string mensaje, JsonNode? cuerpo = null) : Exception(mensaje)
{
    /// <summary>Código HTTP de la respuesta.</summary>
    public int Codigo { get; } = codigo;

    /// <summary>El cuerpo JSON de la respuesta, cuando lo había.</summary>
    public JsonNode? Cuerpo { get; } = cuerpo;

    /// <summary>Indica si la respuesta pide cambiar la clave.</summary>
    public bool DebeCambiarClave => Cuerpo?["debe_cambiar"]?.GetValue<bool>() ?? false;
}
