/*
 * Maps the JSON address book into three lists: clients, groups and devices.
 */
namespace zensaLix.Comun.Api;

using System.Text.Json.Serialization;

// Libreta: clientes, grupos y equipos agrupados.
public sealed record Libreta([property: JsonPropertyName("clientes")] List<ClienteLib> Clientes,
    [property: JsonPropertyName("grupos")] List<GrupoLib> Grupos,
    [property: JsonPropertyName("equipos")] List<EquipoLib> Equipos)
{
    /// <summary>
    /// Each read creates fresh empty lists, so callers never share one instance.
    /// </summary>
    public static Libreta Vacia => new(new List<ClienteLib>(), new List<GrupoLib>(), new List<EquipoLib>());
}
