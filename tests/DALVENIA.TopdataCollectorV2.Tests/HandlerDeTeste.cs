using System.Collections.Concurrent;
using System.Net;

namespace DALVENIA.TopdataCollectorV2.Tests;

/// <summary>
/// Answers every request with one fixed status and body, keeping each request and its body.
/// </summary>
internal sealed class HandlerDeTeste(HttpStatusCode status, string resposta = "") : HttpMessageHandler
{
    public ConcurrentQueue<(HttpRequestMessage Request, string Corpo)> Chamadas { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Chamadas.Enqueue((request, await request.Content!.ReadAsStringAsync(cancellationToken)));
        return new HttpResponseMessage(status) { Content = new StringContent(resposta) };
    }
}
