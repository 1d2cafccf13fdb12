/*
 * Immutable record bundling an entry's editable fields, compared by value rather than reference.
 */
namespace zensaLix.Comun.Api;

/// <summary>
/// Tipo falls back to "pc" whenever a caller omits it.
/// </summary>
public sealed record EquipoEditar(int Id, string Nombre, string IdEquipo,
                                  string IpLocal, int Puerto, string Sistema, string Version,
                                  string? Notas, int? ClienteId, string? ClaveFija, bool BorrarClave,
                                  string Tipo = "pc");
