/*
 * Sends one mark per POST as JSON, with the tenant and API key headers from DalveniaApiOptions. A
 * non-success status becomes an exception that carries the status and the response body.
 */
using System.Text.Json;
using DALVENIA.TopdataCollectorV2.Contracts;
using DALVENIA.TopdataCollectorV2.Models;
using DALVENIA.TopdataCollectorV2.Options;
using Microsoft.Extensions.Options;

namespace DALVENIA.TopdataCollectorV2.Services;

public sealed class HttpMarkPublisher : IMarkPublisher
{
    private readonly HttpClient _httpClient;
    private readonly DalveniaApiOptions _options;

    public HttpMarkPublisher(HttpClient httpClient, IOptions<DalveniaApiOptions> options)
    {
        _httpClient = httpClient;
        _options = options.Value;
    }

    public async Task PublicarAsync(MarkRecord mark, CancellationToken cancellationToken)
    {
        // Default serializer options keep the PascalCase property names, such as "Nsr", that the
        // tests read back.
        var payload = JsonSerializer.Serialize(mark);
        // The leading slash makes the path resolve from the root of the client's base address.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/coleta-ponto/marcacoes")
        {
            Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json")
        };
        request.Headers.Add("X-Tenant-Id", _options.TenantId);
        request.Headers.Add("X-Api-Key", _options.TopdataGatewayApiKey);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // Read before the status check so the body can go into the error message.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);

        // Throws so the caller does not save this NSR and sends it again.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Falha ao publicar marcacao NSR {mark.Nsr} (HTTP {(int)response.StatusCode}): {raw}");
        }
    }
}
