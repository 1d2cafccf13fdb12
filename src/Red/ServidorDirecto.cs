/*
 * Listens for direct TCP connections and runs the server side of the same password handshake the
 * client uses, handing each authenticated TLS stream to SesionIniciada subscribers. An accept loop
 * admits up to MaxConexionesEnCurso concurrent handshakes and runs each in its own task, with one
 * time limit per handshake. Failed passwords feed a per-IP limiter and a global limiter, and both
 * are checked before a challenge is issued; a success resets only the per-IP one. The temporary
 * and permanent credentials can be replaced at any time, and each handshake reads them once so an
 * exchange never mixes two. Iniciar must be called before connections are accepted, and Dispose
 * stops the loop without touching sessions already handed out.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using zensaLix.Comun.Protocolo;
using zensaLix.Comun.Seguridad;

namespace zensaLix.Comun.Red;

/// <summary>Ajustes del servidor de acceso directo.</summary>
public sealed class OpcionesServidorDirecto
{
    /// <summary>Contraseñas fallidas que tolera un origen antes de bloquearse.</summary>
    public int MaxFallosPorIp { get; init; } = 5;

    /// <summary>Contraseñas fallidas globales: bajo IPs cambiantes también se frena.</summary>
    public int MaxFallosGlobales { get; init; } = 30;

    /// <summary>
    /// Both limiters share this window and this lockout length; only their failure thresholds
    /// differ.
    /// </summary>
    public TimeSpan Ventana { get; init; } = TimeSpan.FromMinutes(15);
    public TimeSpan Bloqueo { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>Tiempo máximo para completar el saludo TLS y el intercambio de
    /// autenticación.</summary>
    public TimeSpan TiempoHandshake { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Tope de apretones atendidos al mismo tiempo.</summary>
    public int MaxConexionesEnCurso { get; init; } = 16;
}

/// <summary>Deja entrar a un equipo directamente, por IP y puerto, sin pasar por el
/// rendezvous. Mismo handshake que el túnel: contraseña probada con pruebas ligadas
/// a los nonces y al certificado, nunca la contraseña misma.</summary>
public sealed class ServidorDirecto : IDisposable
{
    /// <summary>
    /// The global limiter counts every failure from every origin under this one key.
    /// </summary>
    private const string ClaveGlobal = "*";
    private readonly TcpListener _escucha;
    private readonly X509Certificate2 _certificado;
    private readonly byte[] _huella;
    private readonly string _idEquipo;
    private readonly IRegistro _registro;
    private readonly OpcionesServidorDirecto _opciones;
    private readonly LimitadorIntentos _porIp, _global;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Number of handshakes in progress. It changes only through Interlocked because the accept
    /// loop and many handler tasks touch it.
    /// </summary>
    private int _enCurso;

    public ServidorDirecto(IPEndPoint punto, X509Certificate2 certificado, string idEquipo,
        Credencial credencial, IRegistro? registro = null,
        OpcionesServidorDirecto? opciones = null)
    {
        _opciones = opciones ?? new OpcionesServidorDirecto();
        _escucha = new TcpListener(punto);
        _certificado = certificado;
        _huella = CertificadoLocal.Huella(certificado);
        _idEquipo = idEquipo;
        _credencial = credencial;
        _registro = registro ?? new RegistroNulo();
        _porIp = new LimitadorIntentos(_opciones.MaxFallosPorIp, _opciones.Ventana, _opciones.Bloqueo);
        _global = new LimitadorIntentos(_opciones.MaxFallosGlobales, _opciones.Ventana, _opciones.Bloqueo);
    }

    /// <summary>
    /// The field is volatile so a handshake task sees the latest credential assigned from another
    /// thread.
    /// </summary>
    private volatile Credencial _credencial;

    /// <summary>Credencial temporal actual, que se puede sustituir al vencer. Las
    /// sesiones en curso conservan la suya: un cambio nunca las invalida.</summary>
    public Credencial Credencial
    {
        get => _credencial;
        set
        {
            // The challenge carries a single salt, so the client derives one key, and a
            // replacement with a different salt could never be proven. The check reads the current
            // credential, so the constructor must already have set one.
            if (!value.Sal.SequenceEqual(_credencial.Sal))
                throw new ArgumentException("La contraseña temporal debe usar la sal del equipo.");
            _credencial = value;
        }
    }

    /// <summary>Verifica el certificado con el que se presenta el técnico.
    /// Sin verificador, la identidad queda como la declara el <c>Hola</c>, sin verificar.</summary>
    public VerificadorIdentidad? Verificador { get; set; }

    private volatile Credencial? _permanente;

    /// <summary>Contraseña permanente, opcional. Usa la misma sal que la temporal:
    /// el desafío no revela si existe.</summary>
    public Credencial? Permanente
    {
        get => _permanente;
        set
        {
            // Null removes the permanent password. Any other value must share the temporary one's
            // salt, because the client's single derived key is tested against both.
            if (value is not null && !value.Sal.SequenceEqual(_credencial.Sal))
                throw new ArgumentException("La contraseña permanente debe usar la sal del equipo.");
            _permanente = value;
        }
    }

    /// <summary>Se dispara con cada sesión que supera el handshake.</summary>
    public event Action<SesionRemota>? SesionIniciada;

    /// <summary>
    /// The port is read from the listener's local endpoint, so after Iniciar it gives the port
    /// actually bound, for example when the endpoint asked for port 0.
    /// </summary>
    public int Puerto => ((IPEndPoint)_escucha.LocalEndpoint).Port;

    public void Iniciar()
    {
        _escucha.Start();
        _registro.Escribir($"Escuchando en el puerto {Puerto}");
        // The accept loop runs detached, and only cancelling _cts in Dispose ends it.
        _ = Task.Run(AceptarAsync);
    }

    private async Task AceptarAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient cliente;
            try
            {
                // Cancellation or disposal of the listener ends the loop. A SocketException from
                // one failed accept is skipped so the server keeps listening.
                cliente = await _escucha.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }

            // The count is incremented first and then compared. With the default of 16, the
            // seventeenth concurrent connection brings it to 17, is closed at once, and the count
            // goes back to 16. Admitted connections decrement it in the finally block of
            // AtenderAsync.
            if (Interlocked.Increment(ref _enCurso) > _opciones.MaxConexionesEnCurso)
            {
                // Demasiados apretones a la vez: se corta antes de gastar el
                // canal; el equipo real reintenta solo.
                Interlocked.Decrement(ref _enCurso);
                cliente.Dispose();
                continue;
            }
            _ = Task.Run(() => AtenderAsync(cliente));
        }
    }

    private async Task AtenderAsync(TcpClient cliente)
    {
        var ip = cliente.Client.RemoteEndPoint is IPEndPoint r
            ? r.Address.ToString() : "desconocida";
        SslStream? ssl = null;
        // Set once a subscriber receives the stream; from then on the subscriber, not this method,
        // owns it, and the finally block leaves it open.
        var entregada = false;

        try
        {
            // Todo el intercambio comparte un solo tiempo límite, para que una
            // conexión sin credencial no quede retenida medio abierta.
            using var limite = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            limite.CancelAfter(_opciones.TiempoHandshake);
            var ct = limite.Token;

            ssl = new SslStream(cliente.GetStream(), leaveInnerStreamOpen: false);

            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificado,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                ClientCertificateRequired = false,
            }, ct).ConfigureAwait(false);

            var (tipo, datos) = await Marco.LeerAsync(ssl, Marco.MaxAntesDeAutenticar, ct).ConfigureAwait(false);
            if (tipo != TipoMensaje.Hola) throw new ProtocoloException("Se esperaba Hola.");
            var hola = Hola.Decodificar(datos);
            // A version mismatch is answered before the lockout check and without touching any
            // counter.
            if (hola.Version != Marco.VersionProtocolo)
            {
                await Responder(ssl, ResultadoAuth.VersionNoSoportada, 0, ct);
                return;
            }

            // Lockout is checked before the challenge, so a locked origin gets no salt, nonce or
            // parameters. The client is sent the remaining time rounded up (90.2 s left is sent as
            // 91), while the log truncates it to 90.
            if (Bloqueado(ip, out var falta))
            {
                _registro.Escribir($"Conexión rechazada de {ip}: bloqueada, faltan {(int)falta.TotalSeconds} s");
                await Responder(ssl, ResultadoAuth.Bloqueado, (int)Math.Ceiling(falta.TotalSeconds), ct);
                return;
            }
            // An empty expected ID skips this check.
            if (hola.IdEsperado.Length > 0 && hola.IdEsperado != _idEquipo)
            {
                _registro.Escribir($"Conexión de {ip}: ID esperado distinto del de este equipo");
                await Responder(ssl, ResultadoAuth.IdIncorrecto, 0, ct);
                return;
            }

            var cred = _credencial; // una foto para todo el intercambio
            // The identity signature is also checked against this server nonce, by Verificador
            // below.
            var nonceServidor = RandomNumberGenerator.GetBytes(32);
            await Marco.EscribirAsync(ssl, TipoMensaje.Desafio,
                new Desafio(_idEquipo, cred.Sal, cred.MemoriaKiB, cred.Iteraciones,
                    cred.Paralelismo, nonceServidor).Codificar(), ct).ConfigureAwait(false);

            (tipo, datos) = await Marco.LeerAsync(ssl, Marco.MaxAntesDeAutenticar, ct).ConfigureAwait(false);
            if (tipo != TipoMensaje.Respuesta) throw new ProtocoloException("Se esperaba Respuesta.");
            var resp = Respuesta.Decodificar(datos);

            // Dos contraseñas válidas: la temporal y, si existe, la permanente.
            // Un fallo suma al mismo contador.
            var permanente = _permanente;
            var clave = cred.Clave;
            var viaPermanente = false;
            // The temporary proof is always compared, and the permanent one too whenever it
            // exists, even after a temporary match. When both match, the temporary password is the
            // one reported.
            var ok = CryptographicOperations.FixedTimeEquals(
                Credencial.Prueba(cred.Clave, false, nonceServidor, resp.NonceCliente, _huella), resp.Prueba);
            if (permanente is not null)
            {
                var okP = CryptographicOperations.FixedTimeEquals(
                    Credencial.Prueba(permanente.Clave, false, nonceServidor, resp.NonceCliente, _huella), resp.Prueba);
                // The matched credential's key is kept so the server's own proof uses the same
                // password the client proved.
                if (!ok && okP) { ok = true; viaPermanente = true; clave = permanente.Clave; }
            }

            // A failure counts once for the origin and once globally, so failures from changing
            // addresses still reach MaxFallosGlobales.
            if (!ok)
            {
                _porIp.RegistrarFallo(ip);
                _global.RegistrarFallo(ClaveGlobal);
                _registro.Escribir($"Contraseña incorrecta desde {ip}");
                await Responder(ssl, ResultadoAuth.Incorrecta, 0, ct);
                return;
            }

            // La contraseña era buena: aquí, y solo aquí, se compensa el contador.
            _porIp.RegistrarExito(ip);

            // The server's proof uses delEquipo true; the client recomputes it and compares before
            // accepting the session.
            var prueba = Credencial.Prueba(clave, true, nonceServidor, resp.NonceCliente, _huella);
            await Marco.EscribirAsync(ssl, TipoMensaje.Resultado,
                new Resultado(ResultadoAuth.Ok, 0, prueba).Codificar(), ct).ConfigureAwait(false);

            (tipo, datos) = await Marco.LeerAsync(ssl, Marco.MaxIdentidad, ct).ConfigureAwait(false);
            // The larger MaxIdentidad read limit is used only here, after the password has been
            // proven.
            if (tipo != TipoMensaje.Identidad)
                throw new ProtocoloException("Se esperaba la identidad.");

            // Names start as claimed in Hola, stripped of control characters and trimmed (for
            // example "Ana\n " becomes "Ana"), and are marked unverified.
            var datosTecnico = new DatosTecnico(
                Limpiar(hola.Nombre), Limpiar(hola.Apellido), viaPermanente);
            // Without a Verificador the Identidad payload is never decoded, and a null result from
            // Verificar also keeps the claimed names.
            var verificada = Verificador?.Verificar(IdentidadMsg.Decodificar(datos), nonceServidor);
            if (verificada is not null)
                datosTecnico = new DatosTecnico(
                    verificada.Nombre, verificada.Apellido, viaPermanente, true, verificada.Foto);
            _registro.Escribir($"Autenticado desde {ip} ({(datosTecnico.Verificado ? "técnico verificado" : "dice ser")}: " +
                $"{datosTecnico.NombreCompleto}, contraseña {(viaPermanente ? "permanente" : "temporal")})");
            // With no subscriber, the authenticated connection is simply closed by the finally
            // block.
            if (SesionIniciada is { } evento)
            {
                entregada = true;
                evento(new SesionRemota(ssl, ip, datosTecnico));
            }
        }
        catch (Exception ex) when (ex is ProtocoloException or IOException or OperationCanceledException
            or AuthenticationException or SocketException or ObjectDisposedException)
        {
            // Un origen cualquiera puede mandar basura o cortar: no tumba el
            // proceso ni registra intentos fallidos de autorización.
            _registro.Escribir($"Conexión de {ip} descartada: {ex.GetType().Name}");
        }
        finally
        {
            if (!entregada) { ssl?.Dispose(); cliente.Dispose(); }
            // The decrement always runs, freeing a slot for the accept loop whether the handshake
            // succeeded, failed or was dropped.
            Interlocked.Decrement(ref _enCurso);
        }
    }

    /// <summary>Campos que llegaron crudos: fuera caracteres de control.</summary>
    private static string Limpiar(string s) =>
        new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();

    /// <summary>
    /// Per-IP lockout is checked first, so its remaining time is the one reported when both
    /// limiters are locked.
    /// </summary>
    private bool Bloqueado(string ip, out TimeSpan falta)
    {
        if (_porIp.EstaBloqueado(ip, out falta)) return true;
        return _global.EstaBloqueado(ClaveGlobal, out falta);
    }

    /// <summary>
    /// Refusals carry an empty proof. The client turns the state and seconds into an
    /// AutenticacionException.
    /// </summary>
    private static Task Responder(SslStream ssl, ResultadoAuth estado, int segundos, CancellationToken ct) =>
        Marco.EscribirAsync(ssl, TipoMensaje.Resultado,
            new Resultado(estado, segundos, Array.Empty<byte>()).Codificar(), ct);

    /// <summary>
    /// Cancelling first ends the pending accept, and then the listener is closed. Sessions already
    /// delivered keep their streams.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _escucha.Stop();
        _cts.Dispose();
    }
}
