/*
 * Tests ClienteApi against ApiFalsa: each test scripts the JSON replies by accion, then checks
 * both the typed results and the requests recorded in Pedidos in sending order. The cases cover
 * how the login token is kept and dropped, how failures map to ApiException or
 * SinConexionException, the plain-http rule, and the address book, photo, presence and connection
 * calls.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using zensaLix.Comun.Api;

namespace zensaLix.Comun.Tests;

public sealed class ApiTests
{
    private static string Texto(JsonObject pedido, string campo) => (string)pedido[campo]!;

    [Fact]
    public async Task Login_GuardaElTokenQueViajaHastaElLogout()
    {
        // Only the login reply carries a token; every other action gets a bare ok.
        using var api = ApiFalsa.Cliente(p => (200, Texto(p, "accion") == "login"
            ? """{"ok":true,"token":"T1","debe_cambiar":false,"vence_en_horas":12,"usuario":{"id":1,"dni":"30111222","nombre":"Laura","apellido":"Gómez","rol":"tecnico"}}"""
            : """{"ok":true}"""), out var falsa);

        // instalada true travels as origen "instalada", and the login request itself carries no
        // token field.
        var sesion = await api.LoginAsync("30111222", "Tecnico#2026", instalada: true, recordar: true);
        Assert.Equal(("T1", 12, "Laura Gómez"), (api.Token, sesion.VenceEnHoras, sesion.Usuario.NombreCompleto));
        await api.LogoutAsync();
        Assert.Null(api.Token);
        // Sent after logout so that the third request shows no token once it has been cleared.
        await api.BorrarFotoAsync();

        var (login, logout, despues) = (falsa.Pedidos[0], falsa.Pedidos[1], falsa.Pedidos[2]);
        Assert.Equal(("30111222", "Tecnico#2026", "instalada", true, false),
            (Texto(login, "dni"), Texto(login, "clave"), Texto(login, "origen"), (bool)login["recordar"]!, login.ContainsKey("token")));
        Assert.Equal(("logout", "T1"), (Texto(logout, "accion"), Texto(logout, "token")));
        Assert.False(despues.ContainsKey("token"));
    }

    [Theory]
    [InlineData(403, """{"ok":false,"error":"Cambiá la contraseña.","debe_cambiar":true}""", "Cambiá la contraseña.", true)]
    [InlineData(404, """{"ok":false,"error":"No existe."}""", "No existe.", false)]
    public async Task ErrorDeLaApi_DaApiException(int codigo, string cuerpo, string mensaje, bool debeCambiar)
    {
        using var api = ApiFalsa.Cliente(_ => (codigo, cuerpo), out _);
        // The HTTP status becomes Codigo, the error text becomes Message, and a missing
        // debe_cambiar reads as false.
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.LibretaAsync());
        Assert.Equal((codigo, mensaje, debeCambiar), (ex.Codigo, ex.Message, ex.DebeCambiarClave));
    }

    [Fact]
    public async Task SinServidorORespuestaQueNoEsJson_DaSinConexion()
    {
        // Starting and stopping a listener yields a loopback port with nothing listening on it, so
        // the connection is refused.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int cerrado = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        using var sinServidor = new ClienteApi(new ConfigApi($"http://127.0.0.1:{cerrado}/", "k"));
        await Assert.ThrowsAsync<SinConexionException>(() => sinServidor.LibretaAsync());

        // A body that is not JSON counts as no connection even with an HTTP status, rather than
        // becoming ApiException.
        using var html = ApiFalsa.Cliente(_ => (502, "<html>Bad gateway</html>"), out _);
        await Assert.ThrowsAsync<SinConexionException>(() => html.LibretaAsync());
    }

    [Fact]
    public void Url_HttpFueraDeLoopbackSeRechaza() =>
        Assert.Throws<ArgumentException>(() => new ClienteApi(new ConfigApi("http://api.prueba/", "k")));

    [Fact]
    public async Task Libreta_LlegaTipadaYLosGuardadosUsanLosCamposDelCable()
    {
        // Snake-case wire fields such as grupo_id, cliente_id and tiene_clave_fija must arrive as
        // the typed properties GrupoId, ClienteId and TieneClaveFija.
        using var api = ApiFalsa.Cliente(p => (200, Texto(p, "accion") switch
        {
            "libreta" => """
                {"ok":true,"clientes":[{"id":1,"grupo_id":2,"nombre":"Ferretería","notas":null}],
                 "grupos":[{"id":2,"nombre":"Centro"}],
                 "equipos":[{"id":3,"cliente_id":1,"nombre":"Caja","id_equipo":"482913375","ip_local":"127.0.0.1",
                   "puerto":8443,"sistema":"Windows","version":"1.0","notas":"","tiene_clave_fija":true,"favorito":true,
                   "ultima_conexion":"2026-12-01 10:00:00","tipo":"pc"}]}
                """,
            "equipo_clave" => (int)p["equipo_id"]! == 3 ? """{"ok":true,"clave":"Fija#123"}""" : """{"ok":true,"clave":null}""",
            _ => """{"ok":true,"id":7}""",
        }), out var falsa);

        var libreta = await api.LibretaAsync();
        Assert.Equal((2, "Ferretería", "Centro", 1, true),
            (libreta.Clientes.Single().GrupoId, libreta.Clientes[0].Nombre, libreta.Grupos.Single().Nombre,
             libreta.Equipos.Single().ClienteId, libreta.Equipos[0].TieneClaveFija));

        // The assertion below shows the positional arguments travelling as id_equipo, ip_local,
        // cliente_id, clave_fija and borrar_clave.
        Assert.Equal(7, await api.GuardarEquipoAsync(
            new EquipoEditar(0, "Caja", "482913375", "127.0.0.1", 8443, "Windows", "1.0", null, 1, "Fija#123", false)));
        var equipo = falsa.Pedidos[^1];
        Assert.Equal(("equipo_guardar", "482913375", "127.0.0.1", 1, "Fija#123", false),
            (Texto(equipo, "accion"), Texto(equipo, "id_equipo"), Texto(equipo, "ip_local"), (int)equipo["cliente_id"]!,
             Texto(equipo, "clave_fija"), (bool)equipo["borrar_clave"]!));
        Assert.Equal(7, await api.GuardarClienteAsync(0, "Ferretería", grupoId: 2));
        Assert.Equal(2, (int)falsa.Pedidos[^1]["grupo_id"]!);

        Assert.Equal("Fija#123", await api.ClaveFijaAsync(3));
        // A null clave in the reply comes back as null, and the request carries the equipo_id that
        // was asked for.
        Assert.Null(await api.ClaveFijaAsync(4));
        Assert.Equal(4, (int)falsa.Pedidos[^1]["equipo_id"]!);
    }

    [Fact]
    public async Task Foto_VuelveEnBytesONull()
    {
        string? foto = null;
        using var api = ApiFalsa.Cliente(p =>
        {
            // The fake keeps the last value sent, so FotoAsync returns the saved bytes and then
            // null after BorrarFotoAsync.
            if (Texto(p, "accion") == "perfil_foto_guardar") foto = Texto(p, "foto");
            if (Texto(p, "accion") == "perfil_foto_borrar") foto = null;
            return (200, new JsonObject { ["ok"] = true, ["foto"] = foto }.ToJsonString());
        }, out _);

        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0];
        await api.GuardarFotoAsync(jpeg);
        Assert.Equal(jpeg, await api.FotoAsync());
        await api.BorrarFotoAsync();
        Assert.Null(await api.FotoAsync());
    }

    [Fact]
    public async Task Presencia_LatidoYConsulta()
    {
        using var api = ApiFalsa.Cliente(_ => (200, """
            {"ok":true,"equipos":{"482913375":{"en_linea":true,"hace_segundos":4,"nombre_pc":"CAJA",
              "ip_local":"127.0.0.1","puerto":8443,"sistema":"Windows","version":"1.0","modo":"instalado"}}}
            """), out var falsa);

        // instalado true travels as origen "instalado", and the reply's modo fills the last field
        // of PresenciaEquipo.
        await api.LatidoAsync("482913375", "CAJA", "127.0.0.1", 8443, "Windows", "1.0", instalado: true);
        // The ID is passed twice but sent once, as the final assertion on ids checks.
        var presencia = await api.PresenciaAsync(["482913375", "482913375"]);
        Assert.Equal(new PresenciaEquipo(true, 4, "CAJA", "127.0.0.1", 8443, "Windows", "1.0", "instalado"),
            presencia["482913375"]);

        var latido = falsa.Pedidos[0];
        Assert.Equal(("presencia_latido", "482913375", "CAJA", 8443, "instalado"),
            (Texto(latido, "accion"), Texto(latido, "id_equipo"), Texto(latido, "nombre_pc"), (int)latido["puerto"]!,
             Texto(latido, "origen")));
        Assert.Equal(["482913375"], falsa.Pedidos[1]["ids"]!.AsArray().Select(n => (string)n!));
    }

    [Fact]
    public async Task Conexion_InicioDaElIdQueCierraElFin()
    {
        using var api = ApiFalsa.Cliente(_ => (200, """{"ok":true,"id":41}"""), out var falsa);
        // The id returned here is what ConexionFinAsync sends back; the first argument travels as
        // equipo_ref and the last as ruta.
        Assert.Equal(41, await api.ConexionInicioAsync(3, "482913375", "Caja", "directa"));
        await api.ConexionFinAsync(41);

        var (inicio, fin) = (falsa.Pedidos[0], falsa.Pedidos[1]);
        Assert.Equal(("conexion_inicio", 3, "482913375", "Caja", "directa"),
            (Texto(inicio, "accion"), (int)inicio["equipo_ref"]!, Texto(inicio, "id_equipo"), Texto(inicio, "nombre"),
             Texto(inicio, "ruta")));
        Assert.Equal(("conexion_fin", 41), (Texto(fin, "accion"), (int)fin["id"]!));
    }
}
