using System.Buffers.Binary;

namespace zensaLix.Comun.Protocolo;

/// <summary>Identidad del host: un payload y su firma.</summary>
/// <param name="Payload">El contenido de la identidad.</param>
/// <param name="Firma">Firma sobre el payload.</param>
public sealed record IdentidadMsg(byte[] Payload, byte[] Firma)
{
    /// <summary>Codifica el mensaje como un cuerpo binario.</summary>
    public byte[] Codificar()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, System.Text.Encoding.UTF8);
        // BinaryWriter writes the Int32 length prefixes little-endian, unlike the big-endian
        // frames and events.
        w.Write(Payload.Length);
        w.Write(Payload);
        w.Write(Firma.Length);
        w.Write(Firma);
        return ms.ToArray();
    }

    /// <summary>Decodifica un mensaje de identidad.</summary>
    public static IdentidadMsg Decodificar(byte[] datos)
    {
        return Lector.Leer(datos, r =>
        {
            int n = r.ReadInt32();
            // Payload must be 1–60000 bytes and signature 1–1024. The sizes are checked before
            // ReadBytes allocates them.
            if (n is < 1 or > 60000)
            {
                throw new ProtocoloException("Identidad inválida.");
            }

            var payload = r.ReadBytes(n);
            int f = r.ReadInt32();
            if (f is < 1 or > 1024)
            {
                throw new ProtocoloException("Identidad inválida.");
            }

            return new IdentidadMsg(payload, r.ReadBytes(f));
        });
    }
}
