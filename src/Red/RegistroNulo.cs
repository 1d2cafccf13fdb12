/*
 * Two IRegistro sinks: one discards every event, the other appends each event as a timestamped
 * line to a file.
 */
namespace zensaLix.Comun.Red;

public sealed class RegistroNulo : IRegistro
{
    public void Escribir(string evento) { }
}

/// <summary>Bitácora en archivo, para que un fallo se pueda investigar.</summary>
public sealed class RegistroArchivo : IRegistro
{
    private readonly string _ruta;
    private readonly object _lock = new();

    public RegistroArchivo(string ruta)
    {
        _ruta = ruta;
        // Resolving the full path first means a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta))!);
    }

    public void Escribir(string evento)
    {
        // The lock keeps appends from this instance one at a time, so lines don't interleave.
        lock (_lock)
            File.AppendAllText(_ruta, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {evento}{Environment.NewLine}");
    }
}
