// Ejemplo corto: une las partes de la biblioteca como lo hacen los programas del producto,
// contra el sustituto de la API de stubs/ApiServidor.
// Uso: dotnet run --project ejemplo -- <carpeta> <dni> <contraseña>
using System.Net;
using zensaLix.Comun.Api;
using zensaLix.Comun.Protocolo;
using zensaLix.Comun.Red;
using zensaLix.Comun.Seguridad;

// Exactly three arguments are required; the exit code is 2 for a usage error, 1 for any failure
// after that and 0 when the whole exchange completes.
if (args.Length != 3)
{
    Console.Error.WriteLine("Uso: ejemplo <carpeta> <dni> <contraseña>");
    return 2;
}

// ConfigApi.Cargar gives null when the folder has no configuration. The API server in
// stubs/ApiServidor writes config.json into the folder it is given, so the same folder has to be
// passed here.
var config = ConfigApi.Cargar(args[0]);
if (config is null)
{
    Console.WriteLine($"No hay configuración de la API en {args[0]}: falta config.json.");
    return 1;
}
Console.WriteLine($"API en {config.Url}");

using var api = new ClienteApi(config);
try
{
    // With recordar false, the stub API grants a 12-hour session instead of 720 hours.
    var cuenta = await api.LoginAsync(args[1], args[2], instalada: false, recordar: false);
    Console.WriteLine($"Sesión iniciada como {cuenta.Usuario.NombreCompleto} ({cuenta.Usuario.Rol}).");

    // El lado del equipo: un acceso directo que espera al técnico.
    const string idEquipo = "482913375";
    // The same temporary password is the equipment's credential and the one the technician side
    // connects with further down.
    string temporal = GeneradorContrasenas.Temporal();
    using var servidor = new ServidorDirecto(new IPEndPoint(IPAddress.Loopback, 0),
        CertificadoLocal.CrearAutofirmado(), idEquipo, Credencial.Crear(temporal),
        new RegistroArchivo(Path.Combine(args[0], "conexiones.log")))
    {
        // The verifier is built from the API's public key, so an identity that the API signs
        // through FirmarIdentidadAsync can mark the technician as verified on this side.
        Verificador = VerificadorIdentidad.Crear(config.ClavePublica),
    };
    // Carries the result of the equipment's session handler, which runs on its own task, back to
    // the main flow, which waits on it after the technician disconnects.
    var teclaRecibida = new TaskCompletionSource<EventoEntrada>();
    // The handler hands each session to a background task and disposes the session when that task
    // ends.
    servidor.SesionIniciada += sesion => _ = Task.Run(async () =>
    {
        using (sesion)
        {
            var t = sesion.Tecnico!;
            Console.WriteLine($"Equipo: se conectó {t.NombreCompleto} ({(t.Verificado ? "verificado" : "sin verificar")}, " +
                $"contraseña {(t.ConPermanente ? "permanente" : "temporal")}).");
            // The waiting state goes first, then authorization with 3600 seconds; the technician
            // side reports each state through alEstado.
            await sesion.EnviarEstadoAsync(new EstadoSesion(CodigoEstado.EsperandoAutorizacion));
            await sesion.EnviarEstadoAsync(new EstadoSesion(CodigoEstado.Autorizado, 3600));
            await sesion.EnviarAsync(TipoMensaje.Cuadro, new Cuadro(800, 600, [0xFF, 0xD8, 0xFF, 0xD9]).Codificar());
            var m = await sesion.RecibirMensajeAsync();
            // A null message or any other type fails the task with ProtocoloException, which then
            // surfaces at the WaitAsync below.
            if (m is { Tipo: TipoMensaje.Entrada }) teclaRecibida.SetResult(EventoEntrada.Decodificar(m.Value.Carga));
            else teclaRecibida.SetException(new ProtocoloException("Se esperaba un evento de entrada."));
        }
    });
    servidor.Iniciar();
    // The heartbeat publishes the listening port to the API so PresenciaAsync can report it.
    // Puerto is read after Iniciar because the endpoint asked for port 0.
    await api.LatidoAsync(idEquipo, Environment.MachineName, "127.0.0.1", servidor.Puerto,
        Environment.OSVersion.VersionString, "1.0", instalado: false);
    Console.WriteLine($"Equipo {idEquipo} anunciado en el puerto {servidor.Puerto}.");

    // El lado del técnico: busca el equipo, registra la conexión y entra.
    if (!DireccionConexion.TryParse($"127.0.0.1:{servidor.Puerto}", out var destino)) return 1;
    var presencia = await api.PresenciaAsync([idEquipo]);
    Console.WriteLine(presencia.TryGetValue(idEquipo, out var p)
        ? $"Presencia: {p.NombrePc} {(p.EnLinea ? "en línea" : "fuera de línea")} en {p.IpLocal}:{p.Puerto}."
        : "Presencia: el equipo no aparece.");
    // The first argument, sent as equipo_ref, is null because this equipment is not in the address
    // book. The returned number is what ConexionFinAsync closes later.
    int conexion = await api.ConexionInicioAsync(null, idEquipo, p?.NombrePc ?? idEquipo, "directa");
    Console.WriteLine($"Conexión registrada con el número {conexion}.");

    // The callback receives a nonce during the handshake and asks the API to sign the logged-in
    // user's identity for it.
    using (var sesion = await ClienteDirecto.ConectarAsync(destino, temporal, idEquipo,
        nombre: cuenta.Usuario.Nombre, apellido: cuenta.Usuario.Apellido,
        alEstado: e => Console.WriteLine($"Técnico: estado {e.Codigo}."),
        firmarIdentidad: async (nonce, ct) => await api.FirmarIdentidadAsync(nonce, ct)))
    {
        var m = await sesion.RecibirMensajeAsync();
        // The first message after connecting is taken as the frame the equipment sent; m! assumes
        // the connection did not close first.
        var cuadro = Cuadro.Decodificar(m!.Value.Carga);
        Console.WriteLine($"Técnico: cuadro de {cuadro.Ancho}x{cuadro.Alto}, {cuadro.Jpeg.Length} bytes de JPEG.");
        await sesion.EnviarAsync(TipoMensaje.Entrada,
            new EventoEntrada(TipoEntrada.Tecla, Abajo: true, TeclaVirtual: 0x41).Codificar());
    }
    // Waits up to 30 seconds for the equipment side to decode the key before the connection is
    // recorded as finished.
    var tecla = await teclaRecibida.Task.WaitAsync(TimeSpan.FromSeconds(30));
    Console.WriteLine($"Equipo: recibió la tecla 0x{tecla.TeclaVirtual:X2}.");

    await api.ConexionFinAsync(conexion);
    await api.LogoutAsync();
    Console.WriteLine("Conexión cerrada y sesión terminada.");
    return 0;
}
catch (ApiException ex)
{
    // DebeCambiarClave reflects the debe_cambiar flag in the API's error body.
    Console.WriteLine(ex.DebeCambiarClave
        ? "Este usuario tiene que cambiar su contraseña antes de seguir."
        : $"La API rechazó el pedido ({ex.Codigo}): {ex.Message}");
    return 1;
}
catch (SinConexionException ex)
{
    Console.WriteLine(ex.Message);
    return 1;
}
