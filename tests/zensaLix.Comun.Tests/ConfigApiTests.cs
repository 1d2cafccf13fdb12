/*
 * Tests ConfigApi.Cargar, which reads config.json from a folder and combines it with the
 * ZENSALIX_API_URL environment variable. The tests expect the variable's URL to win over the
 * file's, values to be trimmed, and a missing URL, a missing key or invalid JSON to yield null.
 */
using zensaLix.Comun.Api;

namespace zensaLix.Comun.Tests;

public sealed class ConfigApiTests
{
    private static ConfigApi? Cargar(string configJson, string? urlEntorno)
    {
        var carpeta = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(carpeta, "config.json"), configJson);
        // The variable is process-wide, so the finally clears it even when Cargar throws, keeping
        // it from leaking into other tests.
        Environment.SetEnvironmentVariable("ZENSALIX_API_URL", urlEntorno);
        try { return ConfigApi.Cargar(carpeta); }
        finally { Environment.SetEnvironmentVariable("ZENSALIX_API_URL", null); }
    }

    [Fact]
    public void Cargar_ElEntornoGanaYConfigJsonCompleta() =>
        Assert.Equal(new ConfigApi("https://entorno.prueba/", "clave", "publica"),
            Cargar("""{"urlApi":"https://archivo.prueba/","claveApi":" clave ","clavePublica":"publica"}""",
                "https://entorno.prueba/"));

    [Theory]
    [InlineData("""{"claveApi":"clave"}""")]
    [InlineData("""{"urlApi":"https://archivo.prueba/"}""")]
    [InlineData("no es json")]
    public void Cargar_SinUrlOClaveDaNull(string configJson) =>
        Assert.Null(Cargar(configJson, null));
}
