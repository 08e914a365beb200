/*
 * Runs EnsureActivatedAsync with the real HTTP activation client and JSON state store. A recording
 * handler stands in for the server, and a temp folder holds the state. The tests cover a first
 * redemption followed by reuse, a blank code, and a refused redemption.
 */
using System.Net;
using System.Text.Json;
using DALVENIA.TopdataCollectorV2.Activation;

namespace DALVENIA.TopdataCollectorV2.Tests;

public sealed class ActivationBootstrapperTests : IDisposable
{
    /// <summary>
    /// The reply wraps the activation fields in "dados" with camelCase names; its values are the
    /// ones the first test expects in the bundle.
    /// </summary>
    private const string Resposta = """
        {"dados": {"empresaId": "6f1d2c3b-4a5e-4f60-8a71-1b2c3d4e5f01", "topdataGatewayApiKey": "gw-chave",
         "equipamentoSerial": "REP01", "cpfResponsavel": "52998224725", "chaveComunicacao": "chave-rep",
         "ipAddress": "127.0.0.1", "porta": 3000}}
        """;

    private readonly string _pasta = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The "state" subfolder does not exist beforehand, so a passing first test shows that the
    /// store creates it.
    /// </summary>
    private string StatePath => Path.Combine(_pasta, "state", "activation-state.json");

    public void Dispose() => Directory.Delete(_pasta, true);

    [Fact]
    public async Task ResgataOCodigoUmaVezEDepoisUsaOArquivoSalvo()
    {
        var handler = new HandlerDeTeste(HttpStatusCode.OK, Resposta);

        var primeiro = await AtivarAsync(handler, " ATIV-1001 ");
        // A different code on the second call still makes no request, since Assert.Single below
        // allows only one call. The saved state wins over the configured code.
        var segundo = await AtivarAsync(handler, "OUTRO-CODIGO");

        var pedido = JsonDocument.Parse(Assert.Single(handler.Chamadas).Corpo).RootElement;
        // The padded code reaches the server trimmed.
        Assert.Equal("ATIV-1001", pedido.GetProperty("codigo").GetString());
        Assert.Equal("host-teste", pedido.GetProperty("hostName").GetString());
        Assert.Equal(new ActivationBundle(Guid.Parse("6f1d2c3b-4a5e-4f60-8a71-1b2c3d4e5f01"), "gw-chave", "REP01", "52998224725", "chave-rep", "127.0.0.1", 3000), primeiro);
        Assert.Equal(primeiro, segundo);
    }

    [Fact]
    public async Task SemCodigoFicaPendenteSemResgatar()
    {
        var handler = new HandlerDeTeste(HttpStatusCode.OK, Resposta);

        // A code of only whitespace counts as none.
        Assert.Null(await AtivarAsync(handler, " "));
        Assert.Empty(handler.Chamadas);
        Assert.False(File.Exists(StatePath));
    }

    [Fact]
    public async Task ResgateRecusadoLancaENaoSalva()
    {
        var handler = new HandlerDeTeste(HttpStatusCode.Conflict, "{\"mensagem\":\"ja resgatado\"}");

        var erro = await Assert.ThrowsAsync<InvalidOperationException>(() => AtivarAsync(handler, "ATIV-1001"));
        // The thrown message carries the HTTP status, here 409 Conflict, and no state file is
        // written.
        Assert.Contains("409", erro.Message);
        Assert.False(File.Exists(StatePath));
    }

    private Task<ActivationBundle?> AtivarAsync(HandlerDeTeste handler, string codigo) =>
        ActivationBootstrapper.EnsureActivatedAsync(
            new HttpActivationClient(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:5000") }),
            new JsonFileActivationStateStore(StatePath),
            codigo,
            "host-teste",
            _ => { },
            CancellationToken.None);
}
