/*
 * Opens a direct TLS connection to a remote machine and runs the client side of a mutual password
 * proof. It can then wait for the remote user to authorize the session. Steps run in a fixed
 * order: TCP connect, TLS, Hola, Desafio, key derivation, Respuesta, then a Resultado carrying the
 * server's own proof, Identidad, and a stream of Estado messages. The remote certificate's
 * fingerprint is folded into both proofs, so a proof computed over a different certificate does
 * not match. Any failure disposes both the TLS stream and the socket; on success the stream is
 * handed to the returned SesionRemota.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using zensaLix.Comun.Protocolo;
using zensaLix.Comun.Seguridad;

namespace zensaLix.Comun.Red;

public static class ClienteDirecto
{
    /// <summary>Conecta a un acceso directo, verifica el certificado y prueba la
    /// contraseña sin revelarla. El fallo de autenticación llega en excepciones
    /// tipadas: contraseña incorrecta, bloqueado o versión incompatible.</summary>
    /// <param name="alEstado">Estados de autorización que vaya informando el
    /// equipo remoto, para que la interfaz pueda mostrarlos mientras espera.</param>
    public static async Task<SesionRemota> ConectarAsync(
        DireccionConexion destino, string contrasena,
        string idEsperado = "", TimeSpan? tiempo = null,
        CancellationToken ct = default,
        string nombre = "", string apellido = "",
        Action<EstadoSesion>? alEstado = null,
        bool esperarAutorizacion = true,
        Func<byte[], CancellationToken, Task<IdentidadMsg?>>? firmarIdentidad = null)
    {
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The default 30-second limit covers every step up to sending Identidad. The authorization
        // wait below has its own limit tied only to ct, so this one does not cut it short.
        limite.CancelAfter(tiempo ?? TimeSpan.FromSeconds(30));
        var token = limite.Token;

        var tcp = new TcpClient();
        SslStream? ssl = null;
        try
        {
            await tcp.ConnectAsync(destino.Host, destino.Puerto, token).ConfigureAwait(false);
            ssl = new SslStream(tcp.GetStream(), false,
                // El certificado del equipo es autofirmado y se fija por su huella,
                // no por la cadena de confianza de la máquina.
                (_, _, _, _) => true);

            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = destino.Host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            }, token).ConfigureAwait(false);

            // This fingerprint binds both proofs to this exact TLS certificate.
            var huella = CertificadoLocal.Huella(ssl.RemoteCertificate!);

            await Marco.EscribirAsync(ssl, TipoMensaje.Hola,
                new Hola(Marco.VersionProtocolo, idEsperado, nombre, apellido).Codificar(), token)
                .ConfigureAwait(false);

            // A Resultado here instead of a Desafio means the server refused before any password
            // work, for example on a version mismatch, a lockout or a wrong ID; Falla turns that
            // into a typed exception.
            var (tipo, datos) = await Marco.LeerAsync(ssl, Marco.MaxAntesDeAutenticar, token).ConfigureAwait(false);
            if (tipo == TipoMensaje.Resultado) throw Falla(Resultado.Decodificar(datos));
            if (tipo != TipoMensaje.Desafio) throw new ProtocoloException("Se esperaba el desafío.");
            var desafio = Desafio.Decodificar(datos);

            // Derivation runs on the thread pool because its memory and iteration cost come from
            // the server's challenge. The token only stops it from starting; it does not interrupt
            // a derivation already running.
            var clave = await Task.Run(() => Credencial.DerivarClave(
                contrasena, desafio.Sal, desafio.MemoriaKiB, desafio.Iteraciones,
                desafio.Paralelismo), token).ConfigureAwait(false);

            // A fresh client nonce alongside the server nonce makes each proof unique to this
            // exchange.
            var nonceCliente = RandomNumberGenerator.GetBytes(32);
            var prueba = Credencial.Prueba(clave, delEquipo: false, desafio.NonceServidor, nonceCliente, huella);
            await Marco.EscribirAsync(ssl, TipoMensaje.Respuesta,
                new Respuesta(nonceCliente, prueba).Codificar(), token).ConfigureAwait(false);

            (tipo, datos) = await Marco.LeerAsync(ssl, Marco.MaxAntesDeAutenticar, token).ConfigureAwait(false);
            if (tipo != TipoMensaje.Resultado) throw new ProtocoloException("Se esperaba el resultado.");
            var resultado = Resultado.Decodificar(datos);
            if (resultado.Estado != ResultadoAuth.Ok) throw Falla(resultado);

            // El servidor también debe demostrar que conoce la contraseña.
            var esperada = Credencial.Prueba(clave, delEquipo: true, desafio.NonceServidor, nonceCliente, huella);
            // The comparison takes constant time wherever the bytes differ. A mismatch is reported
            // as Incorrecta even though the server accepted the client's password.
            if (!CryptographicOperations.FixedTimeEquals(
                    esperada, resultado.PruebaServidor))
                throw new AutenticacionException(ResultadoAuth.Incorrecta, 0, "El equipo no pudo demostrar su identidad.");

            // Identidad del técnico firmada sobre el nonce del servidor; sin
            // firma se envía un mensaje vacío.
            IdentidadMsg? identidad = null;
            if (firmarIdentidad != null)
            {
                // A signer that throws for any reason other than cancellation is treated like no
                // signer, so the connection continues with an unsigned identity.
                try { identidad = await firmarIdentidad(desafio.NonceServidor, token).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { identidad = null; }
            }
            // Identidad is always sent because the server reads it unconditionally after Ok; when
            // nothing was signed, a placeholder with one-byte fields goes in its place.
            await Marco.EscribirAsync(ssl, TipoMensaje.Identidad,
                (identidad ?? new IdentidadMsg(new byte[1], new byte[1])).Codificar(),
                token).ConfigureAwait(false);

            var sesion = new SesionRemota(ssl, $"{destino.Host}:{destino.Puerto}");
            // With esperarAutorizacion false the caller gets the session straight after the
            // handshake, with SegundosPermiso left unset.
            if (!esperarAutorizacion) return sesion;

            using var espera = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This 150-second limit covers the whole wait for the remote user, across any number
            // of EsperandoAutorizacion messages.
            espera.CancelAfter(TimeSpan.FromSeconds(150));

            while (true)
            {
                (tipo, datos) = await Marco.LeerAsync(ssl, Marco.MaxAntesDeAutenticar, espera.Token).ConfigureAwait(false);
                if (tipo != TipoMensaje.Estado) throw new ProtocoloException("Se esperaba el estado de la sesión.");
                var estado = EstadoSesion.Decodificar(datos);
                // Every state is reported before it is acted on, so the callback also sees the
                // final Autorizado, Rechazado or SinRespuesta.
                alEstado?.Invoke(estado);
                switch (estado.Codigo)
                {
                    case CodigoEstado.EsperandoAutorizacion:
                        continue;
                    case CodigoEstado.Autorizado:
                        sesion.SegundosPermiso = estado.SegundosPermiso;
                        return sesion;
                    case CodigoEstado.Rechazado:
                    case CodigoEstado.SinRespuesta:
                        throw new ConexionRechazadaException(estado.Codigo);
                    default:
                        throw new ProtocoloException("Estado inesperado antes de autorizar.");
                }
            }
        }
        catch
        {
            // Disposing only on failure keeps the stream open for the session returned on success;
            // the exception is rethrown unchanged.
            ssl?.Dispose();
            tcp.Dispose();
            throw;
        }
    }

    private static AutenticacionException Falla(Resultado r)
    {
        // Lockout seconds are rounded up to whole minutes: 61 s gives (61+59)/60 = 2, 60 s gives
        // 1, and 0 gives 0.
        var msg = r.Estado switch
        {
            ResultadoAuth.Incorrecta => "Contraseña incorrecta.",
            ResultadoAuth.Bloqueado => $"Demasiados intentos fallidos. Esperá {(r.SegundosBloqueo + 59) / 60} minutos.",
            ResultadoAuth.IdIncorrecto => "El equipo que respondió no tiene ese ID.",
            ResultadoAuth.VersionNoSoportada => "La versión del programa no es compatible.",
            _ => "No se pudo conectar.",
        };
        return new AutenticacionException(r.Estado, r.SegundosBloqueo, msg);
    }
}
