using System.Text.Json;
using System.Text.Json.Nodes;

namespace zensaLix.Comun.Api;

/// <summary>Dónde está la API y la clave para hablarle.</summary>
/// <param name="Url">URL base de la API.</param>
/// <param name="Clave">Clave de aplicación.</param>
/// <param name="ClavePublica">Clave pública opcional.</param>
public sealed record ConfigApi(string Url, string Clave, string? ClavePublica = null)
{
    /// <summary>Lee la configuración, completando lo que falte con <c>config.json</c>.</summary>
    /// <returns>La configuración, o <c>null</c> si falta la URL o la clave.</returns>
    public static ConfigApi? Cargar(string carpeta)
    {
        // Environment variables take precedence. Each later source only fills in values that are
        // still null.
        string? url = Environment.GetEnvironmentVariable("ZENSALIX_API_URL");
        string? clave = Environment.GetEnvironmentVariable("ZENSALIX_API_KEY");
        string? publica = Environment.GetEnvironmentVariable("ZENSALIX_API_PUBKEY");

        string ruta = Path.Combine(carpeta, "config.json");
        // The file is read only when at least one of the three values is still missing.
        if ((url is null || clave is null || publica is null) && File.Exists(ruta))
        {
            (url, clave, publica) = Completar(url, clave, publica, () => File.ReadAllText(ruta));
        }

        // The embedded resource is the last source. If it is absent, the empty text fails to parse
        // and is ignored.
        if (url is null || clave is null || publica is null)
        {
            (url, clave, publica) = Completar(url, clave, publica, () =>
            {
                using Stream? s = System.Reflection.Assembly.GetEntryAssembly()?.GetManifestResourceStream("config.json");
                return s is null ? "" : new StreamReader(s).ReadToEnd();
            });
        }

        // A blank URL or key gives null. A blank public key just becomes null.
        return string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(clave)
            ? null
            : new ConfigApi(url.Trim(), clave.Trim(), string.IsNullOrWhiteSpace(publica) ? null : publica.Trim());
    }

    private static (string?, string?, string?) Completar(string? url, string? clave, string? publica, Func<string> leer)
    {
        try
        {
            // A non-string value makes GetValue throw InvalidOperationException. Values assigned
            // before that point are kept.
            JsonNode? raiz = JsonNode.Parse(leer());
            url ??= raiz?["urlApi"]?.GetValue<string>();
            clave ??= raiz?["claveApi"]?.GetValue<string>();
            publica ??= raiz?["clavePublica"]?.GetValue<string>();
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException)
        {
            // Sin contenido legible: el llamador decide si basta con lo que haya.
        }

        return (url, clave, publica);
    }
}
