namespace zensaLix.Comun.Api;

using System.Text.Json.Serialization;

// Estado de presencia de un equipo de la libreta.
public sealed record PresenciaEquipo([property: JsonPropertyName("en_linea")] bool EnLinea,
    [property: JsonPropertyName("hace_segundos")] int HaceSegundos,
    [property: JsonPropertyName("nombre_pc")] string NombrePc,
    [property: JsonPropertyName("ip_local")] string IpLocal,
    [property: JsonPropertyName("puerto")] int Puerto,
    [property: JsonPropertyName("sistema")] string Sistema,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("modo")] string Modo);
