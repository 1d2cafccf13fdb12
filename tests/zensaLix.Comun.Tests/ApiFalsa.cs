/*
 * Replaces the HTTP layer under ClienteApi, and Cliente builds a client with a fixed application
 * key over this handler. Each request must be a POST carrying that key. Its body is parsed as a
 * JSON object, appended to Pedidos in sending order, and answered with the status and body that
 * the test's function returns.
 */
using System.Net;
using System.Text.Json.Nodes;
using zensaLix.Comun.Api;

namespace zensaLix.Comun.Tests;

/// <summary>La API del lado del test: comprueba cómo llega cada pedido, lo guarda y responde lo que diga el test.</summary>
public sealed class ApiFalsa(Func<JsonObject, (int Codigo, string Cuerpo)> responder) : HttpMessageHandler
{
    public const string Clave = "clave-app";

    public List<JsonObject> Pedidos { get; } = [];

    public static ClienteApi Cliente(Func<JsonObject, (int, string)> responder, out ApiFalsa falsa) =>
        new(new ConfigApi("https://api.prueba/", Clave), falsa = new ApiFalsa(responder));

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct)
    {
        Assert.Equal((HttpMethod.Post, Clave), (pedido.Method, pedido.Headers.GetValues("X-Api-Key").Single()));
        var cuerpo = JsonNode.Parse(await pedido.Content!.ReadAsStringAsync(ct))!.AsObject();
        Pedidos.Add(cuerpo);
        var (codigo, texto) = responder(cuerpo);
        return new HttpResponseMessage((HttpStatusCode)codigo) { Content = new StringContent(texto) };
    }
}
