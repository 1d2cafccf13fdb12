/*
 * Checks the shared security helpers by their observable results. It parses connection addresses,
 * generates temporary passwords and reports which password-policy rule fails. It round-trips
 * Argon2id credentials and rejects malformed text or out-of-range cost parameters. It drives the
 * attempt limiter with an injected clock.
 */
using zensaLix.Comun.Red;
using zensaLix.Comun.Seguridad;

namespace zensaLix.Comun.Tests;

public sealed class SeguridadTests
{
    [Theory]
    [InlineData("equipo.local", "equipo.local", 8443)]
    [InlineData(" 10.0.0.5:9000 ", "10.0.0.5", 9000)]
    [InlineData("fe80::1", "fe80::1", 8443)]
    public void Direccion_SeLee(string texto, string host, int puerto)
    {
        Assert.True(DireccionConexion.TryParse(texto, out var d));
        Assert.Equal(new DireccionConexion(host, puerto), d);
    }

    [Theory]
    [InlineData("equipo:0")]
    [InlineData("equipo:70000")]
    [InlineData("equipo:abc")]
    [InlineData("   ")]
    [InlineData(null)]
    public void Direccion_MalaSeRechaza(string? texto) =>
        Assert.False(DireccionConexion.TryParse(texto, out _));

    [Fact]
    public void Temporal_UsaSuAlfabetoYElLargoPedido()
    {
        var clave = GeneradorContrasenas.Temporal(200);
        Assert.Equal(200, clave.Length);
        // Fails if any character is 0, O, 1, l or I, or is not an ASCII letter or digit.
        Assert.DoesNotContain(clave, c => "0O1lI".Contains(c) || !char.IsAsciiLetterOrDigit(c));
    }

    [Theory]
    [InlineData("Ab#1", "Debe tener al menos 8 caracteres.")]
    [InlineData("abcdefg#", "Debe tener al menos una mayúscula.")]
    [InlineData("ABCDEFG#", "Debe tener al menos una minúscula.")]
    [InlineData("Abcdefg 1", "Debe tener al menos un carácter especial.")]
    [InlineData("Abcdefg#", null)]
    public void Politica_DaElMotivo(string clave, string? motivo) =>
        Assert.Equal(motivo, PoliticaContrasena.ValidarPermanente(clave));

    [Fact]
    public void Credencial_SerializadaYLeidaPruebaLaMismaContrasena()
    {
        var leida = Credencial.Leer(Credencial.Crear("Secreta#9").Serializar());
        // Rederiving from the parsed salt and cost parameters must reproduce the stored key, so
        // serialization must keep all of them.
        Assert.Equal(leida.Clave, Credencial.DerivarClave("Secreta#9", leida.Sal, leida.MemoriaKiB,
            leida.Iteraciones, leida.Paralelismo));
    }

    [Theory]
    [InlineData("argon2id$32768$3$1$AAAA")]
    [InlineData("bcrypt$32768$3$1$AAAA$AAAA")]
    [InlineData("argon2id$mucho$3$1$AAAA$AAAA")]
    [InlineData("argon2id$32768$3$1$no-base64!$AAAA")]
    public void Credencial_MalFormadaSeRechaza(string texto) =>
        Assert.Throws<FormatException>(() => Credencial.Leer(texto));

    [Theory]
    [InlineData(4, 1, 1)]
    [InlineData(Credencial.MaxMemoriaKiB + 1, 1, 1)]
    [InlineData(64, 0, 1)]
    [InlineData(64, Credencial.MaxIteraciones + 1, 1)]
    [InlineData(64, 1, 0)]
    [InlineData(64, 1, Credencial.MaxParalelismo + 1)]
    public void DerivarClave_ParametrosFueraDeRangoSeRechazan(int memoria, int iteraciones, int paralelismo) =>
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            Credencial.DerivarClave("x", new byte[16], memoria, iteraciones, paralelismo));

    [Fact]
    public void Limitador_BloqueaDesbloqueaPerdonaYOlvida()
    {
        var ahora = DateTimeOffset.UnixEpoch;
        // Allows 3 failures within a 10-minute window and then locks for 5 minutes, using a clock
        // the test advances by hand.
        var limitador = new LimitadorIntentos(3, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(5), () => ahora);

        limitador.RegistrarFallo("a");
        limitador.RegistrarFallo("a");
        Assert.False(limitador.EstaBloqueado("a", out _));
        limitador.RegistrarFallo("a");
        Assert.True(limitador.EstaBloqueado("a", out var falta));
        Assert.Equal(TimeSpan.FromMinutes(5), falta);
        Assert.False(limitador.EstaBloqueado("b", out _));

        ahora += TimeSpan.FromMinutes(5);
        // Exactly 5 minutes later the lock has expired.
        Assert.False(limitador.EstaBloqueado("a", out _));

        limitador.RegistrarFallo("a");
        limitador.RegistrarFallo("a");
        // Success clears the count, so the next failure is the first one again.
        limitador.RegistrarExito("a");
        limitador.RegistrarFallo("a");
        Assert.False(limitador.EstaBloqueado("a", out _));

        // After 11 minutes, beyond the 10-minute window, the earlier failure is forgotten, so two
        // new failures count as 2, not 3.
        ahora += TimeSpan.FromMinutes(11);
        limitador.RegistrarFallo("a");
        limitador.RegistrarFallo("a");
        Assert.False(limitador.EstaBloqueado("a", out _));
    }
}
