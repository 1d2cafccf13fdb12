namespace zensaLix.Comun.Api;

/// <summary>No se pudo conectar con el servidor de API (red caída, DNS, TLS, timeout).</summary>
public sealed class SinConexionException(string mensaje, Exception? interna = null) : Exception(mensaje, interna);
