/*
 * Frames and serializes handshake messages between client and server. Marco writes and reads
 * frames over a stream, and the reader takes the size cap to apply as an argument. Each record
 * encodes its fields with BinaryWriter and decodes them through Lector.Leer. Leer turns truncated
 * input or trailing bytes into ProtocoloException. Byte arrays travel with a one-byte length
 * prefix, and strings with BinaryWriter's own length prefix.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace zensaLix.Comun.Protocolo;

/// <summary>Error de protocolo: mensaje inválido o mal formado.</summary>
public sealed class ProtocoloException(string mensaje) : Exception(mensaje);

/// <summary>Marco binario de cada mensaje: [largo 4B][tipo 1B][carga]; el largo incluye el tipo.</summary>
public static class Marco
{
    public const int VersionProtocolo = 3;

    /// <summary>Antes de autenticar: nada pesado.</summary>
    public const int MaxAntesDeAutenticar = 1024;

    public const int MaxIdentidad = 64 * 1024;

    /// <summary>Límite duro por mensaje.</summary>
    public const int MaxSesion = 16 * 1024 * 1024;

    public static async Task EscribirAsync(Stream flujo, TipoMensaje tipo,
        ReadOnlyMemory<byte> carga, CancellationToken ct)
    {
        // Rejects cargas of MaxSesion bytes or more, so largo stays at most MaxSesion. For
        // example, a 16,777,215-byte carga gives a largo of 16,777,216.
        if (carga.Length >= MaxSesion) throw new ProtocoloException("Mensaje demasiado grande.");
        var buf = new byte[5 + carga.Length];
        // Largo counts the type byte too, so a 10-byte carga writes 11.
        BinaryPrimitives.WriteInt32BigEndian(buf, 1 + carga.Length);
        buf[4] = (byte)tipo;
        carga.CopyTo(buf.AsMemory(5));
        // Header and carga go out in one write, then the stream is flushed.
        await flujo.WriteAsync(buf, ct).ConfigureAwait(false);
        await flujo.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The maximo argument caps the carga, not largo, so it can be one of the limits above.
    /// </summary>
    public static async Task<(TipoMensaje Tipo, byte[] Carga)> LeerAsync(Stream flujo, int maximo, CancellationToken ct)
    {
        var cab = new byte[5];
        // ReadExactlyAsync throws EndOfStreamException if the stream ends inside the header or the
        // carga.
        await flujo.ReadExactlyAsync(cab, ct).ConfigureAwait(false);
        int largo = BinaryPrimitives.ReadInt32BigEndian(cab);
        // Checked before allocating, so a huge or negative length never creates a buffer. Zero is
        // rejected because the type byte must be counted.
        if (largo < 1 || largo - 1 > maximo) throw new ProtocoloException("Largo de mensaje inválido.");
        var carga = new byte[largo - 1];
        await flujo.ReadExactlyAsync(carga, ct).ConfigureAwait(false);
        return ((TipoMensaje)cab[4], carga);
    }
}

internal static class Lector
{
    /// <summary>
    /// Runs f over the buffer and requires it to consume every byte. Running short, IOException and
    /// ArgumentException become ProtocoloException, while a ProtocoloException thrown inside f
    /// passes through unchanged.
    /// </summary>
    public static T Leer<T>(byte[] datos, Func<BinaryReader, T> f)
    {
        try
        {
            using var r = new BinaryReader(new MemoryStream(datos), System.Text.Encoding.UTF8);
            var v = f(r);
            if (r.BaseStream.Position != datos.Length) throw new ProtocoloException("Mensaje con datos de más.");
            return v;
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ArgumentException)
        { throw new ProtocoloException("Mensaje mal formado."); }
    }

    /// <summary>
    /// Reads a one-byte count and then that many bytes, so arrays read this way hold at most 255
    /// bytes.
    /// </summary>
    public static byte[] Bytes(BinaryReader r) => r.ReadBytes(r.ReadByte());
}

/// <summary>Primer mensaje del cliente: versión, Id esperado del equipo, nombre y apellido.</summary>
public sealed record Hola(int Version, string IdEsperado, string Nombre = "", string Apellido = "")
{
    public const int MaxNombre = 60;

    public byte[] Codificar()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, System.Text.Encoding.UTF8);
        // Only the low 16 bits of Version are written, matching ReadUInt16 on decode.
        w.Write((ushort)Version);
        w.Write(IdEsperado);
        w.Write(Nombre);
        w.Write(Apellido);
        return ms.ToArray();
    }

    public static Hola Decodificar(byte[] datos) => Lector.Leer(datos, r =>
    {
        var h = new Hola(r.ReadUInt16(), r.ReadString(), r.ReadString(), r.ReadString());
        // The limits count UTF-16 characters, not encoded bytes: at most 60 for each name part and
        // 32 for IdEsperado.
        if (h.Nombre.Length > MaxNombre || h.Apellido.Length > MaxNombre || h.IdEsperado.Length > 32)
            throw new ProtocoloException("Datos de más.");
        return h;
    });
}

/// <summary>Estado de la sesión avisado por el servidor, con los segundos restantes del permiso.</summary>
public sealed record EstadoSesion(CodigoEstado Codigo, int SegundosPermiso = 0)
{
    public byte[] Codificar()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, System.Text.Encoding.UTF8);
        w.Write((byte)Codigo);
        w.Write(SegundosPermiso);
        return ms.ToArray();
    }

    public static EstadoSesion Decodificar(byte[] datos) => Lector.Leer(datos, r =>
    {
        byte c = r.ReadByte();
        // The code byte must be a defined CodigoEstado. SegundosPermiso is read afterwards without
        // a range check.
        if (!Enum.IsDefined((CodigoEstado)c)) throw new ProtocoloException("Estado desconocido.");
        return new EstadoSesion((CodigoEstado)c, r.ReadInt32());
    });
}

/// <summary>Desafío del servidor: identifica el equipo y da los datos para derivar la llave.</summary>
public sealed record Desafio(string IdEquipo, byte[] Sal, int MemoriaKiB, int Iteraciones,
    int Paralelismo, byte[] NonceServidor)
{
    public byte[] Codificar()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, System.Text.Encoding.UTF8);
        w.Write(IdEquipo);
        // Sal and NonceServidor must be at most 255 bytes, because their lengths are written as
        // one byte to match Lector.Bytes.
        w.Write((byte)Sal.Length); w.Write(Sal);
        w.Write(MemoriaKiB); w.Write(Iteraciones); w.Write(Paralelismo);
        w.Write((byte)NonceServidor.Length); w.Write(NonceServidor);
        return ms.ToArray();
    }

    public static Desafio Decodificar(byte[] datos) => Lector.Leer(datos, r =>
    {
        var id = r.ReadString();
        var sal = Lector.Bytes(r);
        int m = r.ReadInt32(), i = r.ReadInt32(), p = r.ReadInt32();
        var nonce = Lector.Bytes(r);
        // Both arrays need at least 16 bytes. MemoriaKiB, Iteraciones and Paralelismo are not
        // range-checked here.
        if (sal.Length < 16 || nonce.Length < 16) throw new ProtocoloException("Desafío inválido.");
        return new Desafio(id, sal, m, i, p, nonce);
    });
}

/// <summary>Respuesta del cliente: su nonce y su prueba.</summary>
public sealed record Respuesta(byte[] NonceCliente, byte[] Prueba)
{
    public byte[] Codificar()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, System.Text.Encoding.UTF8);
        w.Write((byte)NonceCliente.Length); w.Write(NonceCliente);
        w.Write((byte)Prueba.Length); w.Write(Prueba);
        return ms.ToArray();
    }

    public static Respuesta Decodificar(byte[] datos) => Lector.Leer(datos, r =>
    {
        var n = Lector.Bytes(r);
        var p = Lector.Bytes(r);
        // NonceCliente needs at least 16 bytes, and Prueba exactly 32.
        if (n.Length < 16 || p.Length != 32) throw new ProtocoloException("Respuesta inválida.");
        return new Respuesta(n, p);
    });
}

/// <summary>Resultado de la autenticación, con los segundos de bloqueo y la prueba del servidor.</summary>
public sealed record Resultado(ResultadoAuth Estado, int SegundosBloqueo, byte[] PruebaServidor)
{
    public byte[] Codificar()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, System.Text.Encoding.UTF8);
        w.Write((byte)Estado);
        w.Write(SegundosBloqueo);
        w.Write((byte)PruebaServidor.Length); w.Write(PruebaServidor);
        return ms.ToArray();
    }

    public static Resultado Decodificar(byte[] datos) => Lector.Leer(datos, r =>
    {
        // Estado is cast without checking that it is defined. PruebaServidor may be any length
        // from 0 to 255, so callers must judge both.
        var estado = (ResultadoAuth)r.ReadByte();
        int seg = r.ReadInt32();
        return new Resultado(estado, seg, Lector.Bytes(r));
    });
}
