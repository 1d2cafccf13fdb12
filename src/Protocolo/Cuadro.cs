using System.Buffers.Binary;

namespace zensaLix.Comun.Protocolo;

/// <summary>Un cuadro de pantalla: sus dimensiones y el JPEG que las muestra.</summary>
public sealed record Cuadro(int Ancho, int Alto, byte[] Jpeg)
{
    /// <summary>Lado máximo permitido para un cuadro.</summary>
    public const int MaxLado = 16_384;

    /// <summary>Codifica el cuadro como un mensaje binario.</summary>
    public byte[] Codificar()
    {
        // Layout is width (4 bytes, big-endian), then height (4 bytes), then the JPEG. For
        // example, a 5000-byte JPEG gives a 5008-byte message.
        var res = new byte[8 + Jpeg.Length];
        BinaryPrimitives.WriteInt32BigEndian(res, Ancho);
        BinaryPrimitives.WriteInt32BigEndian(res.AsSpan(4), Alto);
        Jpeg.CopyTo(res, 8);
        return res;
    }

    /// <summary>Decodifica un cuadro recibido.</summary>
    public static Cuadro Decodificar(byte[] datos)
    {
        // At least one JPEG byte must follow the 8-byte header.
        if (datos.Length < 9)
        {
            throw new ProtocoloException("Cuadro mal formado.");
        }

        int ancho = BinaryPrimitives.ReadInt32BigEndian(datos);
        int alto = BinaryPrimitives.ReadInt32BigEndian(datos.AsSpan(4));
        // Each side must be between 1 and MaxLado, inclusive.
        if (ancho is < 1 or > MaxLado || alto is < 1 or > MaxLado)
        {
            throw new ProtocoloException("Tamaño de cuadro inválido.");
        }

        return new Cuadro(ancho, alto, datos[8..]);
    }
}
