/*
 * Wraps a JSON API where every request is a POST to one URL, and a field "accion" in the body
 * chooses the operation. Each public method packs its arguments into an anonymous object and hands
 * it to LlamarAsync, which serializes it, adds the action and the session token, sends it, and
 * returns the parsed reply or throws. Token is the shared state: LoginAsync sets it, every later
 * call sends it, and LogoutAsync clears it. Network failures surface as SinConexionException and
 * rejected replies as ApiException.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using zensaLix.Comun.Protocolo;

namespace zensaLix.Comun.Api;

/// <summary>
/// Habla con el servidor de zensaLix: inicia sesión, lista los equipos, guarda los cambios.
/// Lo usa tanto el programa instalado como el que se ejecuta sin instalar.
/// </summary>
public sealed class ClienteApi : IDisposable
{
    /// <summary>
    /// One HttpClient per instance, kept for its whole life and released in Dispose.
    /// </summary>
    private readonly HttpClient _http;
    private readonly Uri _url;

    public ClienteApi(ConfigApi config, HttpMessageHandler? manejador = null)
    {
        _url = new Uri(config.Url);
        if (_url.Scheme != Uri.UriSchemeHttps && !(_url.IsLoopback && _url.Scheme == Uri.UriSchemeHttp))
            throw new ArgumentException("La dirección de la API tiene que ser https.");

        // A caller-supplied handler replaces the default network stack, so requests can be
        // answered without a real server.
        _http = manejador is null ? new HttpClient() : new HttpClient(manejador);
        // When this timeout expires the send throws TaskCanceledException while ct is not
        // cancelled, so the catch below reports it as no connection.
        _http.Timeout = TimeSpan.FromSeconds(15);
        // The API key goes in a header on every request, separate from the per-session token in
        // the body.
        _http.DefaultRequestHeaders.Add("X-Api-Key", config.Clave);
    }

    /// <summary>
    /// Stays null until LoginAsync succeeds, and calls made before then carry no token.
    /// </summary>
    public string? Token { get; set; }

    // ---- bajo nivel ----------------------------------------------------------------

    private async Task<JsonNode> LlamarAsync(string accion, object? datos = null, CancellationToken ct = default)
    {
        // datos must serialize to a JSON object, as anonymous types do, and null datos starts from
        // an empty object.
        var body = datos is null ? new JsonObject() : JsonSerializer.SerializeToNode(datos)!.AsObject();
        // Set after serializing, so it overwrites any "accion" field that datos might carry.
        body["accion"] = accion;
        // A "token" already present in datos wins over the stored session token.
        if (Token is not null && !body.ContainsKey("token")) body["token"] = Token;

        HttpResponseMessage r;
        try
        {
            r = await _http.PostAsJsonAsync(_url, body, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // The filter leaves a cancellation requested by the caller to propagate as is, so only
            // real network failures and timeouts are turned into this exception.
            throw new SinConexionException("No hay conexión con zensaLix.", ex);
        }

        // The response is disposed on every path out of this block, whether it returns or throws.
        using (r)
        {
            JsonNode? json = null;
            try
            {
                var texto = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                json = JsonNode.Parse(texto);
            }
            catch (JsonException)
            {
                // no era json
            }

            // json stays null when the body is not JSON or is the literal null, and the status
            // code is put in the message to help tell the cases apart.
            if (json is null)
                throw new SinConexionException($"El servidor respondió algo inesperado ({(int)r.StatusCode}).");

            // Both conditions are required: a 200 with ok false, or a 400 with ok true, both end
            // in ApiException.
            if (r.IsSuccessStatusCode && (json["ok"]?.GetValue<bool>() ?? false))
                return json;

            // The whole parsed reply goes with the exception so callers can read extra fields, and
            // the message falls back to a fixed text when "error" is absent.
            throw new ApiException((int)r.StatusCode,
                json["error"]?.GetValue<string>() ?? "Error desconocido.", json);
        }
    }

    /// <summary>
    /// Deserializes a single field of the reply into T.
    /// </summary>
    private static T? Leer<T>(JsonNode j, string campo) => j[campo].Deserialize<T>();

    // ---- cuenta --------------------------------------------------------------------

    public async Task<SesionApi> LoginAsync(string dni, string clave, bool instalada, bool recordar,
        CancellationToken ct = default)
    {
        // origen tells the server whether the installed or the non-installed program is logging
        // in.
        var j = await LlamarAsync("login", new
        {
            dni,
            clave,
            origen = instalada ? "instalada" : "ejecutada",
            recordar,
        }, ct);

        // The whole reply is read as SesionApi, and its token is stored so every following call
        // sends it.
        var sesion = j.Deserialize<SesionApi>()!;
        Token = sesion.Token;
        return sesion;
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // If the server rejects the logout this throws before the next line, so Token keeps its
        // value.
        await LlamarAsync("logout", null, ct);
        Token = null;
    }

    /// <summary>
    /// Returns the raw reply, without picking out any field.
    /// </summary>
    public Task<JsonNode> CambiarClaveAsync(string actual, string nueva, CancellationToken ct = default)
        => LlamarAsync("cambiar_clave", new { actual, nueva }, ct);

    public async Task<string> RecuperarAsync(string dni, CancellationToken ct = default)
    {
        var j = await LlamarAsync("recuperar", new { dni }, ct);
        // A successful reply without "mensaje" fails here with a NullReferenceException.
        return j["mensaje"]!.GetValue<string>();
    }

    // ---- la libreta ------------------------------------------------------------------

    public async Task<Libreta> LibretaAsync(CancellationToken ct = default)
    {
        var j = await LlamarAsync("libreta", null, ct);
        return j.Deserialize<Libreta>()!;
    }

    public async Task<int> GuardarClienteAsync(int id, string nombre, string? notas = null, int? grupoId = null,
        CancellationToken ct = default)
    {
        // A null notas or grupoId is sent as JSON null, not left out.
        var j = await LlamarAsync("cliente_guardar", new { id, nombre, notas, grupo_id = grupoId }, ct);
        return j["id"]!.GetValue<int>();
    }

    public async Task<int> GuardarGrupoAsync(int id, string nombre, CancellationToken ct = default)
    {
        var j = await LlamarAsync("grupo_guardar", new { id, nombre }, ct);
        return j["id"]!.GetValue<int>();
    }

    /// <summary>
    /// Crea o actualiza un equipo tal y como está en el formulario.
    /// </summary>
    public async Task<int> GuardarEquipoAsync(EquipoEditar e, CancellationToken ct = default)
    {
        // Each form field is sent under its snake_case name.
        var j = await LlamarAsync("equipo_guardar", new
        {
            id = e.Id,
            nombre = e.Nombre,
            tipo = e.Tipo,
            id_equipo = e.IdEquipo,
            ip_local = e.IpLocal,
            puerto = e.Puerto,
            sistema = e.Sistema,
            version = e.Version,
            notas = e.Notas,
            cliente_id = e.ClienteId,
            clave_fija = e.ClaveFija,
            borrar_clave = e.BorrarClave,
        }, ct);
        // Returns the id the server reports, the same way as the client and group saves.
        return j["id"]!.GetValue<int>();
    }

    public Task BorrarEquipoAsync(int id, CancellationToken ct = default)
        => LlamarAsync("equipo_borrar", new { id }, ct);

    public Task BorrarClienteAsync(int id, CancellationToken ct = default)
        => LlamarAsync("cliente_borrar", new { id }, ct);

    public Task BorrarGrupoAsync(int id, CancellationToken ct = default)
        => LlamarAsync("grupo_borrar", new { id }, ct);

    public Task FavoritoAsync(int equipoId, bool favorito, CancellationToken ct = default)
        => LlamarAsync("favorito", new { equipo_id = equipoId, favorito }, ct);

    /// <summary>
    /// La contraseña fija de un equipo, en claro, o null si no tiene.
    /// </summary>
    public async Task<string?> ClaveFijaAsync(int equipoId, CancellationToken ct = default)
    {
        var j = await LlamarAsync("equipo_clave", new { equipo_id = equipoId }, ct);
        // null when the reply has no "clave", matching the summary's no-password case.
        return j["clave"]?.GetValue<string>();
    }

    // ---- conmigo -------------------------------------------------------------------

    /// <summary>
    /// Pide al servidor que firme el nonce para que otro equipo sepa que de verdad es este.
    /// </summary>
    public async Task<IdentidadMsg> FirmarIdentidadAsync(byte[] nonce,
        CancellationToken ct = default)
    {
        // The nonce travels as base64 because the body is JSON, and payload and firma come back
        // the same way and are decoded to bytes.
        var j = await LlamarAsync("identidad_firmar", new
        {
            nonce = Convert.ToBase64String(nonce),
        }, ct);
        return new IdentidadMsg(
            Convert.FromBase64String(j["payload"]!.GetValue<string>()),
            Convert.FromBase64String(j["firma"]!.GetValue<string>()));
    }

    /// <summary>
    /// La foto de perfil en jpeg, o null si no hay. Va en la respuesta de <c>perfil</c>
    /// en base64, porque en esta api el cuerpo va en json.
    /// </summary>
    public async Task<byte[]?> FotoAsync(CancellationToken ct = default)
    {
        var j = await LlamarAsync("perfil", null, ct);
        var b64 = j["foto"]?.GetValue<string>();
        // A missing "foto" and an empty string both give null.
        return string.IsNullOrEmpty(b64) ? null : Convert.FromBase64String(b64);
    }

    public Task GuardarFotoAsync(byte[] jpeg, CancellationToken ct = default)
        => LlamarAsync("perfil_foto_guardar", new { foto = Convert.ToBase64String(jpeg) }, ct);

    public Task BorrarFotoAsync(CancellationToken ct = default)
        => LlamarAsync("perfil_foto_borrar", null, ct);

    // ---- presencia -----------------------------------------------------------------

    public Task LatidoAsync(string idEquipo, string nombrePc, string ipLocal, int puerto,
        string sistema, string version, bool instalado, CancellationToken ct = default)
        => LlamarAsync("presencia_latido", new
        {
            id_equipo = idEquipo,
            nombre_pc = nombrePc,
            ip_local = ipLocal,
            puerto,
            sistema,
            version,
            origen = instalado ? "instalado" : "ejecutado",
        }, ct);

    /// <summary>
    /// La presencia de los equipos pedidos (como mucho 300 distintos).
    /// </summary>
    public async Task<Dictionary<string, PresenciaEquipo>> PresenciaAsync(IEnumerable<string> ids,
        CancellationToken ct = default)
    {
        // Duplicates are removed before the cap: 400 ids with 100 repeats send all 300 distinct
        // ones, while 350 distinct ids send the first 300 in enumeration order and drop the rest
        // without notice.
        var j = await LlamarAsync("presencia_consultar", new { ids = ids.Distinct().Take(300).ToArray() }, ct);
        // A reply without "equipos" gives an empty dictionary.
        return Leer<Dictionary<string, PresenciaEquipo>>(j, "equipos") ?? new();
    }

    public async Task<int> ConexionInicioAsync(int? equipoRef, string idEquipo, string nombre, string ruta,
        CancellationToken ct = default)
    {
        // equipo_ref may be null, while id_equipo is always sent.
        var j = await LlamarAsync("conexion_inicio", new
        {
            equipo_ref = equipoRef,
            id_equipo = idEquipo,
            nombre,
            ruta,
        }, ct);
        // The returned id is the one to pass to ConexionFinAsync when the connection closes.
        return j["id"]!.GetValue<int>();
    }

    public Task ConexionFinAsync(int id, CancellationToken ct = default)
        => LlamarAsync("conexion_fin", new { id }, ct);

    /// <summary>
    /// Disposing the HttpClient also disposes a handler passed to the constructor, since that
    /// constructor takes ownership of it.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

/// <summary>El usuario, tal y como lo manda la api.</summary>
public sealed record UsuarioApi(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("dni")] string Dni,
    [property: JsonPropertyName("nombre")] string Nombre,
    [property: JsonPropertyName("apellido")] string Apellido,
    [property: JsonPropertyName("rol")] string Rol)
{
    /// <summary>
    /// Trim drops the joining space when one part is empty: "Ana" and "" give "Ana".
    /// </summary>
    public string NombreCompleto => $"{Nombre} {Apellido}".Trim();
}

/// <summary>La respuesta del login.</summary>
public sealed record SesionApi(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("debe_cambiar")] bool DebeCambiar,
    [property: JsonPropertyName("vence_en_horas")] int VenceEnHoras,
    [property: JsonPropertyName("usuario")] UsuarioApi Usuario);

/// <summary>Un cliente de la libreta, sin sus equipos.</summary>
public sealed record ClienteLib(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("grupo_id")] int? GrupoId,
    [property: JsonPropertyName("nombre")] string Nombre,
    [property: JsonPropertyName("notas")] string? Notas);

/// <summary>Un grupo o carpeta de la libreta.</summary>
public sealed record GrupoLib(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("nombre")] string Nombre);
