/*
 * Tests the direct connection end to end over loopback, with a ServidorDirecto as the equipment
 * and ClienteDirecto as the technician. The nested Equipo helper starts the server on a free port
 * with a self-signed certificate and a fresh temporary password. Its session handler sends the
 * waiting state and then the chosen final state with 90 seconds, and only after that publishes the
 * session through a TaskCompletionSource that tests await to reach the server's side. The cases
 * cover authorization, permanent and wrong credentials, lockout, protocol version, message
 * exchange, identity signed through ApiFalsa and the connection log.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using zensaLix.Comun.Protocolo;
using zensaLix.Comun.Red;
using zensaLix.Comun.Seguridad;

namespace zensaLix.Comun.Tests;

public sealed class AccesoDirectoTests
{
    private const string Id = "123456789";
    /// <summary>
    /// Compared byte for byte as a frame payload, and used by the identity test as a photo that is
    /// kept, unlike the array 1, 2, 3, 4.
    /// </summary>
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 7];

    private sealed class Equipo : IDisposable
    {
        public readonly string Clave = GeneradorContrasenas.Temporal();
        public readonly ServidorDirecto Servidor;
        /// <summary>
        /// RunContinuationsAsynchronously keeps a test awaiting Sesion from resuming inline inside
        /// the handler's SetResult call.
        /// </summary>
        public readonly TaskCompletionSource<SesionRemota> Sesion = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// respuesta is the state sent after EsperandoAutorizacion; passing Rechazado produces a
        /// refusal.
        /// </summary>
        public Equipo(CodigoEstado respuesta = CodigoEstado.Autorizado, OpcionesServidorDirecto? opciones = null,
            IRegistro? registro = null)
        {
            Servidor = new ServidorDirecto(new IPEndPoint(IPAddress.Loopback, 0), CertificadoLocal.CrearAutofirmado(),
                Id, Credencial.Crear(Clave), registro, opciones);
            Servidor.SesionIniciada += s => _ = Task.Run(async () =>
            {
                await s.EnviarEstadoAsync(new EstadoSesion(CodigoEstado.EsperandoAutorizacion));
                await s.EnviarEstadoAsync(new EstadoSesion(respuesta, 90));
                Sesion.SetResult(s);
            });
            Servidor.Iniciar();
        }

        /// <summary>
        /// A null password means the correct temporary one. The technician always introduces itself
        /// as Ana Pérez, which is the expected NombreCompleto unless a verified signed identity
        /// replaces it.
        /// </summary>
        public Task<SesionRemota> ConectarAsync(string? clave = null, string id = Id, Action<EstadoSesion>? alEstado = null,
            Func<byte[], CancellationToken, Task<IdentidadMsg?>>? firmar = null) =>
            ClienteDirecto.ConectarAsync(new DireccionConexion("127.0.0.1", Servidor.Puerto), clave ?? Clave, id,
                nombre: "Ana", apellido: "Pérez", alEstado: alEstado, firmarIdentidad: firmar);

        public void Dispose() => Servidor.Dispose();
    }

    [Fact]
    public async Task Conectar_AutorizadoTraeSegundosEstadosYTecnico()
    {
        using var equipo = new Equipo();
        var estados = new List<CodigoEstado>();
        using var cliente = await equipo.ConectarAsync(alEstado: e => estados.Add(e.Codigo));
        using var remota = await equipo.Sesion.Task.WaitAsync(TimeSpan.FromSeconds(30));

        // The 90 is the seconds the helper sends along with the final state.
        Assert.Equal(90, cliente.SegundosPermiso);
        Assert.Equal([CodigoEstado.EsperandoAutorizacion, CodigoEstado.Autorizado], estados);
        Assert.Equal("Ana Pérez", remota.Tecnico!.NombreCompleto);
        // A temporary password and no identity signer leave both ConPermanente and Verificado
        // false.
        Assert.False(remota.Tecnico.ConPermanente);
        Assert.False(remota.Tecnico.Verificado);
    }

    [Fact]
    public async Task Conectar_ConPermanente()
    {
        using var equipo = new Equipo();
        // The permanent credential has to reuse the salt of the current credential; built with a
        // new salt it throws ArgumentException, as Credenciales_ConOtraSalSeRechazan shows.
        equipo.Servidor.Permanente = Credencial.Crear("Permanente#1", equipo.Servidor.Credencial.Sal);
        using var cliente = await equipo.ConectarAsync("Permanente#1");
        using var remota = await equipo.Sesion.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(remota.Tecnico!.ConPermanente);
    }

    [Theory]
    [InlineData("otra", Id, ResultadoAuth.Incorrecta)]
    [InlineData(null, "999", ResultadoAuth.IdIncorrecto)]
    public async Task Conectar_RechazaContrasenaOIdIncorrectos(string? clave, string id, ResultadoAuth motivo)
    {
        using var equipo = new Equipo();
        var ex = await Assert.ThrowsAsync<AutenticacionException>(() => equipo.ConectarAsync(clave, id));
        Assert.Equal(motivo, ex.Motivo);
    }

    [Fact]
    public async Task Conectar_BloqueaTrasMaxFallosAunConLaContrasenaBuena()
    {
        using var equipo = new Equipo(opciones: new OpcionesServidorDirecto { MaxFallosPorIp = 2 });
        for (int i = 0; i < 2; i++)
            await Assert.ThrowsAsync<AutenticacionException>(() => equipo.ConectarAsync("mala"));

        var ex = await Assert.ThrowsAsync<AutenticacionException>(() => equipo.ConectarAsync());
        Assert.Equal(ResultadoAuth.Bloqueado, ex.Motivo);
        Assert.True(ex.SegundosBloqueo > 0);
    }

    [Fact]
    public async Task Conectar_EquipoQueRechaza()
    {
        using var equipo = new Equipo(CodigoEstado.Rechazado);
        // A refusal from the equipment arrives as ConexionRechazadaException carrying that code,
        // not as an authentication error.
        var ex = await Assert.ThrowsAsync<ConexionRechazadaException>(() => equipo.ConectarAsync());
        Assert.Equal(CodigoEstado.Rechazado, ex.Codigo);
    }

    [Fact]
    public async Task Hola_VersionVieja_RespondeVersionNoSoportada()
    {
        using var equipo = new Equipo();
        // Speaks the wire protocol by hand. The callback accepts the self-signed certificate, and
        // a Hola with version 2 must be answered with a Resultado of VersionNoSoportada.
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, equipo.Servidor.Puerto);
        using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync("127.0.0.1");
        await Marco.EscribirAsync(ssl, TipoMensaje.Hola, new Hola(2, Id).Codificar(), default);
        var (tipo, datos) = await Marco.LeerAsync(ssl, 1024, default);
        Assert.Equal(TipoMensaje.Resultado, tipo);
        Assert.Equal(ResultadoAuth.VersionNoSoportada, Resultado.Decodificar(datos).Estado);
    }

    [Fact]
    public void Credenciales_ConOtraSalSeRechazan()
    {
        using var equipo = new Equipo();
        Assert.Throws<ArgumentException>(() => equipo.Servidor.Credencial = Credencial.Crear("x"));
        Assert.Throws<ArgumentException>(() => equipo.Servidor.Permanente = Credencial.Crear("Permanente#1"));
    }

    [Fact]
    public async Task Sesion_LlevaCuadroYEntradaYTerminaEnNull()
    {
        using var equipo = new Equipo();
        using var cliente = await equipo.ConectarAsync();
        var remota = await equipo.Sesion.Task.WaitAsync(TimeSpan.FromSeconds(30));

        await remota.EnviarAsync(TipoMensaje.Cuadro, new Cuadro(640, 480, Jpeg).Codificar());
        var m = await cliente.RecibirMensajeAsync();
        var cuadro = Cuadro.Decodificar(m!.Value.Carga);
        Assert.Equal((TipoMensaje.Cuadro, 640, 480), (m.Value.Tipo, cuadro.Ancho, cuadro.Alto));
        Assert.Equal(Jpeg, cuadro.Jpeg);

        var evento = new EventoEntrada(TipoEntrada.Tecla, Abajo: true, TeclaVirtual: 0x41, Extendida: true);
        await cliente.EnviarAsync(TipoMensaje.Entrada, evento.Codificar());
        Assert.Equal(evento, EventoEntrada.Decodificar((await remota.RecibirMensajeAsync())!.Value.Carga));

        // After Finalizada, RecibirAsync on the technician throws ProtocoloException. Once the
        // equipment disposes its side, RecibirMensajeAsync returns null.
        await remota.EnviarEstadoAsync(new EstadoSesion(CodigoEstado.Finalizada));
        await Assert.ThrowsAsync<ProtocoloException>(() => cliente.RecibirAsync());

        remota.Dispose();
        Assert.Null(await cliente.RecibirMensajeAsync());
    }

    /// <summary>
    /// Only a signature that checks against the verifier's key, over a payload carrying this
    /// connection's nonce, makes the technician verified with the signed name. A different nonce or
    /// a flipped bit leaves the declared Ana Pérez without a photo. A photo that is not the JPEG
    /// array is dropped while the identity stays verified.
    /// </summary>
    [Theory]
    [InlineData("correcta", true, "Laura Gómez", true)]
    [InlineData("fotoNoJpeg", true, "Laura Gómez", false)]
    [InlineData("otroNonce", false, "Ana Pérez", false)]
    [InlineData("firmaMala", false, "Ana Pérez", false)]
    public async Task Identidad_SeVerificaConLaClaveDeLaApi(string caso, bool verificado, string nombre, bool conFoto)
    {
        using var rsa = RSA.Create(2048);
        using var equipo = new Equipo();
        equipo.Servidor.Verificador = new VerificadorIdentidad(Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()));
        // The fake API signs the same payload fields as the stub server's identidad_firmar, using
        // RSA with PKCS#1 padding and SHA-256.
        using var api = ApiFalsa.Cliente(p =>
        {
            var payload = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["v"] = 1,
                ["nonce"] = caso == "otroNonce" ? Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) : (string)p["nonce"]!,
                ["uid"] = 7, ["nombre"] = "Laura", ["apellido"] = "Gómez",
                ["foto"] = Convert.ToBase64String(caso == "fotoNoJpeg" ? [1, 2, 3, 4] : Jpeg),
            }.ToJsonString());
            var firma = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Flipping the lowest bit of the first signature byte is enough to make verification
            // fail.
            if (caso == "firmaMala") firma[0] ^= 1;
            return (200, new JsonObject
            {
                ["ok"] = true, ["payload"] = Convert.ToBase64String(payload), ["firma"] = Convert.ToBase64String(firma),
            }.ToJsonString());
        }, out _);

        using var cliente = await equipo.ConectarAsync(firmar: async (n, ct) => await api.FirmarIdentidadAsync(n, ct));
        var tecnico = (await equipo.Sesion.Task.WaitAsync(TimeSpan.FromSeconds(30))).Tecnico!;
        Assert.Equal((verificado, nombre, conFoto), (tecnico.Verificado, tecnico.NombreCompleto, tecnico.Foto is not null));
    }

    [Fact]
    public async Task Registro_EscribeLineasFechadas()
    {
        var ruta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "conexiones.log");
        using (var equipo = new Equipo(registro: new RegistroArchivo(ruta)))
        {
            await Assert.ThrowsAsync<AutenticacionException>(() => equipo.ConectarAsync("mala"));
            using var cliente = await equipo.ConectarAsync();
        }

        var lineas = File.ReadAllLines(ruta);
        // Every line must start with a year-month-day hour:minute:second timestamp followed by a
        // space.
        Assert.All(lineas, l => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d ", l));
        Assert.Contains(lineas, l => l.Contains("Escuchando en el puerto"));
        Assert.Contains(lineas, l => l.Contains("Contraseña incorrecta desde 127.0.0.1"));
        Assert.Contains(lineas, l => l.Contains("Autenticado desde 127.0.0.1") && l.Contains("Ana Pérez"));
    }
}
