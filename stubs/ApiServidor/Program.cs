// Sustituto del servidor de API del producto, que aquí no se puede tener: guarda todo
// en memoria, escucha solo en 127.0.0.1 y responde a ClienteApi como el real.
// Uso: dotnet run --project stubs/ApiServidor -- <puerto> <carpeta>
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

if (args.Length != 2 || !int.TryParse(args[0], out int puerto))
{
    Console.Error.WriteLine("Uso: ApiServidor <puerto> <carpeta>");
    return 2;
}

string url = $"http://127.0.0.1:{puerto}/";
string claveApi = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
using var rsa = RSA.Create(2048);
Directory.CreateDirectory(args[1]);
File.WriteAllText(Path.Combine(args[1], "config.json"), new JsonObject
{
    ["urlApi"] = url,
    ["claveApi"] = claveApi,
    ["clavePublica"] = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()),
}.ToJsonString());

var usuarios = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "usuarios.json")))!
    .AsArray().Select((u, i) => new Usuario(i + 1, (string)u!["dni"]!, (string)u["clave"]!, (string)u["nombre"]!,
        (string)u["apellido"]!, (string)u["rol"]!) { DebeCambiar = (bool)u["debe_cambiar"]! }).ToList();
var sesiones = new Dictionary<string, (Usuario Usuario, DateTimeOffset Vence)>();
var clientes = new Dictionary<int, JsonObject>();
var grupos = new Dictionary<int, JsonObject>();
var equipos = new Dictionary<int, JsonObject>();
var clavesFijas = new Dictionary<int, string>();
var presencias = new Dictionary<string, (JsonObject Datos, DateTimeOffset Hora)>();
var conexiones = new Dictionary<int, JsonObject>();
int ultimoId = 0;

using var escucha = new HttpListener();
escucha.Prefixes.Add(url);
escucha.Start();
Console.WriteLine($"API de prueba en {url}; configuración en {Path.Combine(args[1], "config.json")}");

while (true)
{
    var ctx = await escucha.GetContextAsync();
    int codigo = 200;
    JsonObject respuesta;
    try
    {
        if (ctx.Request.Headers["X-Api-Key"] != claveApi) throw new Fallo(401, "Clave de aplicación inválida.");
        using var lector = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        var pedido = JsonNode.Parse(await lector.ReadToEndAsync()) as JsonObject
            ?? throw new Fallo(400, "Pedido inválido.");
        respuesta = Atender(pedido);
        respuesta["ok"] = true;
    }
    catch (Exception ex)
    {
        var fallo = ex as Fallo ?? new Fallo(400, "Pedido mal formado.");
        codigo = fallo.Codigo;
        respuesta = new JsonObject { ["ok"] = false, ["error"] = fallo.Message };
        if (fallo.DebeCambiar) respuesta["debe_cambiar"] = true;
    }

    ctx.Response.StatusCode = codigo;
    ctx.Response.ContentType = "application/json; charset=utf-8";
    await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(respuesta.ToJsonString()));
    ctx.Response.Close();
}

JsonObject Atender(JsonObject p)
{
    string accion = (string?)p["accion"] ?? "";
    var ahora = DateTimeOffset.UtcNow;
    if (accion == "login")
    {
        var u = usuarios.FirstOrDefault(x => x.Dni == (string?)p["dni"]);
        if (u is null || u.Clave != (string?)p["clave"]) throw new Fallo(401, "DNI o contraseña incorrectos.");
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        int horas = (bool?)p["recordar"] == true ? 720 : 12;
        sesiones[token] = (u, ahora.AddHours(horas));
        return new JsonObject
        {
            ["token"] = token, ["debe_cambiar"] = u.DebeCambiar, ["vence_en_horas"] = horas,
            ["usuario"] = new JsonObject
            {
                ["id"] = u.Id, ["dni"] = u.Dni, ["nombre"] = u.Nombre, ["apellido"] = u.Apellido, ["rol"] = u.Rol,
            },
        };
    }
    if (accion == "recuperar")
    {
        var u = usuarios.FirstOrDefault(x => x.Dni == (string?)p["dni"]) ?? throw new Fallo(404, "No hay un usuario con ese DNI.");
        u.Clave = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
        u.DebeCambiar = true;
        Console.WriteLine($"Correo a {u.Dni}: su contraseña nueva es {u.Clave}");
        return new JsonObject { ["mensaje"] = "Te enviamos una contraseña nueva por correo." };
    }

    string? clave = (string?)p["token"];
    if (clave is null || !sesiones.TryGetValue(clave, out var sesion) || sesion.Vence <= ahora)
        throw new Fallo(401, "La sesión no es válida o venció.");
    var usuario = sesion.Usuario;
    if (usuario.DebeCambiar && accion is not ("cambiar_clave" or "logout"))
        throw new Fallo(403, "Tenés que cambiar la contraseña antes de seguir.", true);

    switch (accion)
    {
        case "logout":
            sesiones.Remove(clave);
            return new JsonObject();
        case "cambiar_clave":
            if (usuario.Clave != (string?)p["actual"]) throw new Fallo(400, "La contraseña actual no es correcta.");
            usuario.Clave = (string?)p["nueva"] ?? throw new Fallo(400, "Falta la contraseña nueva.");
            usuario.DebeCambiar = false;
            return new JsonObject();
        case "libreta":
            return new JsonObject
            {
                ["clientes"] = new JsonArray(clientes.Values.Select(c => c.DeepClone()).ToArray()),
                ["grupos"] = new JsonArray(grupos.Values.Select(g => g.DeepClone()).ToArray()),
                ["equipos"] = new JsonArray(equipos.Values.Select(e => e.DeepClone()).ToArray()),
            };
        case "cliente_guardar":
            return new JsonObject { ["id"] = Guardar(clientes, p, "nombre", "notas", "grupo_id") };
        case "grupo_guardar":
            return new JsonObject { ["id"] = Guardar(grupos, p, "nombre") };
        case "equipo_guardar":
            int id = Guardar(equipos, p, "nombre", "tipo", "id_equipo", "ip_local", "puerto", "sistema", "version",
                "notas", "cliente_id");
            if ((bool?)p["borrar_clave"] == true) clavesFijas.Remove(id);
            else if ((string?)p["clave_fija"] is { } fija) clavesFijas[id] = fija;
            equipos[id]["tiene_clave_fija"] = clavesFijas.ContainsKey(id);
            equipos[id]["favorito"] ??= false;
            equipos[id]["ultima_conexion"] ??= null;
            return new JsonObject { ["id"] = id };
        case "equipo_borrar":
            clavesFijas.Remove(Borrar(equipos, p));
            return new JsonObject();
        case "cliente_borrar":
            int cliente = Borrar(clientes, p);
            foreach (var e in equipos.Values.Where(e => (int?)e["cliente_id"] == cliente)) e["cliente_id"] = null;
            return new JsonObject();
        case "grupo_borrar":
            int grupo = Borrar(grupos, p);
            foreach (var c in clientes.Values.Where(c => (int?)c["grupo_id"] == grupo)) c["grupo_id"] = null;
            return new JsonObject();
        case "favorito":
            Buscar(equipos, (int)p["equipo_id"]!)["favorito"] = (bool)p["favorito"]!;
            return new JsonObject();
        case "equipo_clave":
            Buscar(equipos, (int)p["equipo_id"]!);
            return new JsonObject { ["clave"] = clavesFijas.GetValueOrDefault((int)p["equipo_id"]!) };
        case "perfil":
            return new JsonObject { ["foto"] = usuario.Foto };
        case "perfil_foto_guardar":
            usuario.Foto = Convert.ToBase64String(Convert.FromBase64String((string)p["foto"]!));
            return new JsonObject();
        case "perfil_foto_borrar":
            usuario.Foto = null;
            return new JsonObject();
        case "identidad_firmar":
            var payload = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["v"] = 1, ["nonce"] = (string)p["nonce"]!, ["uid"] = usuario.Id,
                ["nombre"] = usuario.Nombre, ["apellido"] = usuario.Apellido, ["foto"] = usuario.Foto ?? "",
            }.ToJsonString());
            return new JsonObject
            {
                ["payload"] = Convert.ToBase64String(payload),
                ["firma"] = Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
            };
        case "presencia_latido":
            string idEquipo = (string?)p["id_equipo"] is { Length: > 0 } x ? x : throw new Fallo(400, "Falta el ID del equipo.");
            presencias[idEquipo] = (new JsonObject
            {
                ["nombre_pc"] = p["nombre_pc"]?.DeepClone(), ["ip_local"] = p["ip_local"]?.DeepClone(),
                ["puerto"] = p["puerto"]?.DeepClone(), ["sistema"] = p["sistema"]?.DeepClone(),
                ["version"] = p["version"]?.DeepClone(), ["modo"] = p["origen"]?.DeepClone(),
            }, ahora);
            return new JsonObject();
        case "presencia_consultar":
            var lista = new JsonObject();
            foreach (var pid in p["ids"]!.AsArray().Select(n => (string)n!).Where(presencias.ContainsKey))
            {
                var (datos, hora) = presencias[pid];
                var fila = (JsonObject)datos.DeepClone();
                fila["hace_segundos"] = (int)(ahora - hora).TotalSeconds;
                fila["en_linea"] = ahora - hora < TimeSpan.FromSeconds(90);
                lista[pid] = fila;
            }
            return new JsonObject { ["equipos"] = lista };
        case "conexion_inicio":
            if ((int?)p["equipo_ref"] is { } equipoRef && equipos.TryGetValue(equipoRef, out var equipo))
                equipo["ultima_conexion"] = ahora.ToString("yyyy-MM-dd HH:mm:ss");
            conexiones[++ultimoId] = new JsonObject
            {
                ["usuario"] = usuario.Id, ["equipo_ref"] = p["equipo_ref"]?.DeepClone(), ["id_equipo"] = p["id_equipo"]?.DeepClone(),
                ["nombre"] = p["nombre"]?.DeepClone(), ["ruta"] = p["ruta"]?.DeepClone(), ["inicio"] = ahora,
            };
            return new JsonObject { ["id"] = ultimoId };
        case "conexion_fin":
            Buscar(conexiones, (int)p["id"]!)["fin"] = ahora;
            return new JsonObject();
        default:
            throw new Fallo(400, $"Acción desconocida: {accion}.");
    }
}

int Guardar(Dictionary<int, JsonObject> tabla, JsonObject p, params string[] campos)
{
    if (string.IsNullOrWhiteSpace((string?)p["nombre"])) throw new Fallo(400, "El nombre no puede quedar vacío.");
    int id = (int)p["id"]!;
    if (id == 0) tabla[id = ++ultimoId] = new JsonObject { ["id"] = id };
    else Buscar(tabla, id);
    foreach (var campo in campos) tabla[id][campo] = p[campo]?.DeepClone();
    return id;
}

static int Borrar(Dictionary<int, JsonObject> tabla, JsonObject p) =>
    tabla.Remove((int)p["id"]!) ? (int)p["id"]! : throw new Fallo(404, "No existe.");

static JsonObject Buscar(Dictionary<int, JsonObject> tabla, int id) =>
    tabla.TryGetValue(id, out var fila) ? fila : throw new Fallo(404, "No existe.");

sealed record Usuario(int Id, string Dni, string Clave, string Nombre, string Apellido, string Rol)
{
    public string Clave { get; set; } = Clave;
    public bool DebeCambiar { get; set; }
    public string? Foto { get; set; }
}

sealed class Fallo(int codigo, string mensaje, bool debeCambiar = false) : Exception(mensaje)
{
    public int Codigo { get; } = codigo;
    public bool DebeCambiar { get; } = debeCambiar;
}
