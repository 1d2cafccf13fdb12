/*
 * Feeds malformed input to each protocol decoder and expects a ProtocoloException every time. The
 * cases are bad frames, an input event with reserved bits or a zero key set, a frame longer than
 * the reader's maximum, and a status message with one trailing byte.
 */
using zensaLix.Comun.Protocolo;

namespace zensaLix.Comun.Tests;

public sealed class ProtocoloTests
{
    [Theory]
    [InlineData(new byte[] { 0, 0, 0, 1, 0, 0, 0, 1 })]
    [InlineData(new byte[] { 0, 0, 0, 0, 0, 0, 0, 1, 0xFF })]
    [InlineData(new byte[] { 0, 0, 0, 1, 0, 0, 0x40, 1, 0xFF })]
    public void Cuadro_MalFormadoSeRechaza(byte[] datos) =>
        Assert.Throws<ProtocoloException>(() => Cuadro.Decodificar(datos));

    [Theory]
    [InlineData(6, 4)]
    [InlineData(10, 1)]
    [InlineData(9, 0)]
    public void EventoEntrada_BitsReservadosOTeclaCeroSeRechazan(int posicion, byte valor)
    {
        // Starts from a valid key event with key 0x41 and corrupts a single byte, so that byte
        // alone causes the rejection.
        var datos = new EventoEntrada(TipoEntrada.Tecla, TeclaVirtual: 0x41).Codificar();
        datos[posicion] = valor;
        Assert.Throws<ProtocoloException>(() => EventoEntrada.Decodificar(datos));
    }

    [Fact]
    public async Task Marco_LargoSobreElMaximoSeRechaza()
    {
        var flujo = new MemoryStream();
        // Writes a 2000-byte payload, which LeerAsync must refuse because its limit is 1024.
        await Marco.EscribirAsync(flujo, TipoMensaje.Datos, new byte[2000], default);
        // The stream must be rewound, or the read would start at the end of the written frame.
        flujo.Position = 0;
        await Assert.ThrowsAsync<ProtocoloException>(() => Marco.LeerAsync(flujo, 1024, default));
    }

    [Fact]
    public void Mensaje_ConDatosDeMasSeRechaza()
    {
        // Appends one zero byte to a valid encoding, so the decoder must check that the whole
        // buffer is consumed.
        byte[] datos = [.. new EstadoSesion(CodigoEstado.Autorizado, 5).Codificar(), 0];
        Assert.Throws<ProtocoloException>(() => EstadoSesion.Decodificar(datos));
    }
}
