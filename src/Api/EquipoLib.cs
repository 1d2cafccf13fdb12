namespace zensaLix.Comun.Api;

using System.Text.Json.Serialization;

// Equipos de la libreta.
public sealed record EquipoLib([property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("cliente_id")] int? ClienteId,
    [property: JsonPropertyName("nombre")] string Nombre,
    [property: JsonPropertyName("id_equipo")] string IdEquipo,
    [property: JsonPropertyName("ip_local")] string IpLocal,
    [property: JsonPropertyName("puerto")] int Puerto,
    [property: JsonPropertyName("sistema")] string Sistema,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("notas")] string Notas,
    [property: JsonPropertyName("tiene_clave_fija")] bool TieneClaveFija,
    [property: JsonPropertyName("favorito")] bool Favorito,
    [property: JsonPropertyName("ultima_conexion")] string UltimaConexion,
    [property: JsonPropertyName("tipo")] string Tipo = "pc");
