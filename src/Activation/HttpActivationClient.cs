/*
 * Redeems an activation code by posting the code and host name as JSON to the activation endpoint.
 * The reply's "dados" object is turned into an ActivationBundle. The relative request path works
 * only if the HttpClient has a BaseAddress, otherwise PostAsync throws.
 */
using System.Text.Json;

namespace DALVENIA.TopdataCollectorV2.Activation;

public sealed class HttpActivationClient : IActivationClient
{
    private readonly HttpClient _httpClient;

    public HttpActivationClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<ActivationBundle> ResgatarAsync(string codigo, string hostName, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.Serialize(new { codigo, hostName });
        using var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync("/api/coleta-ponto/ativacao-coletor/resgatar", content, cancellationToken);
        // The body is read before the status check so the error message can quote the server's
        // reply.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Falha ao resgatar codigo de ativacao (HTTP {(int)response.StatusCode}): {raw}");
        }

        // A missing property, invalid JSON or a wrong value type makes Parse, GetProperty, GetGuid
        // or GetInt32 throw. A JSON null string value becomes an empty string instead.
        using var doc = JsonDocument.Parse(raw);
        var dados = doc.RootElement.GetProperty("dados");

        return new ActivationBundle(
            dados.GetProperty("empresaId").GetGuid(),
            dados.GetProperty("topdataGatewayApiKey").GetString() ?? string.Empty,
            dados.GetProperty("equipamentoSerial").GetString() ?? string.Empty,
            dados.GetProperty("cpfResponsavel").GetString() ?? string.Empty,
            dados.GetProperty("chaveComunicacao").GetString() ?? string.Empty,
            dados.GetProperty("ipAddress").GetString() ?? string.Empty,
            dados.GetProperty("porta").GetInt32());
    }
}
