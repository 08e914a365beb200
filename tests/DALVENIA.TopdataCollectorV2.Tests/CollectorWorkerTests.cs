/*
 * Runs the real CollectorWorker outside a host. It uses the simulated clock client, with the JSON
 * state store and shadow log in a temp folder and a recording handler behind HttpMarkPublisher.
 * The tests wait on the state file or the recorded calls rather than on fixed sleeps. They read
 * the saved NSR back through a fresh store to check that it was persisted. The assertions expect
 * the simulated clock to yield NSRs 1 to 5.
 */
using System.Net;
using System.Text.Json;
using DALVENIA.TopdataCollectorV2.Models;
using DALVENIA.TopdataCollectorV2.Options;
using DALVENIA.TopdataCollectorV2.Sdk;
using DALVENIA.TopdataCollectorV2.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace DALVENIA.TopdataCollectorV2.Tests;

public sealed class CollectorWorkerTests : IDisposable
{
    private const string TenantId = "3f2b8c1e-0000-4000-8000-000000000001";
    private readonly string _pasta = Directory.CreateTempSubdirectory().FullName;

    private string StatePath => Path.Combine(_pasta, "state.json");

    private string ShadowPath => Path.Combine(_pasta, "shadow.jsonl");

    public void Dispose() => Directory.Delete(_pasta, true);

    [Fact]
    public async Task ShadowMode_GravaAsCincoMarcacoesUmaVezESalvaONsr()
    {
        var handler = new HandlerDeTeste(HttpStatusCode.OK);
        var inicio = DateTime.UtcNow;

        await RodarAteOHeartbeatAsync(handler, shadowMode: true);
        // The second run must add nothing. It starts after the saved NSR 5, so the shadow file
        // still holds exactly five lines.
        await RodarAteOHeartbeatAsync(handler, shadowMode: true);

        var linhas = (await File.ReadAllLinesAsync(ShadowPath)).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        Assert.Equal([1, 2, 3, 4, 5], linhas.Select(l => l.GetProperty("Nsr").GetInt32()));
        foreach (var linha in linhas)
        {
            var nsr = linha.GetProperty("Nsr").GetInt32();
            // The expected PIS is a fixed prefix plus the NSR padded to four digits, so NSR 3
            // gives "00052990003".
            Assert.Equal("0005299" + nsr.ToString("D4"), linha.GetProperty("Pis").GetString());
            // Each mark should lie NSR minutes in the past. For NSR 2, it falls between two
            // minutes before the test start, less one second, and two minutes before now.
            Assert.InRange(linha.GetProperty("DataHoraMarcacaoUtc").GetDateTime(), inicio.AddMinutes(-nsr).AddSeconds(-1), DateTime.UtcNow.AddMinutes(-nsr));
        }

        // Shadow mode must make no HTTP calls.
        Assert.Empty(handler.Chamadas);
        Assert.Equal(5, await NovoStateStore().GetUltimoNsrProcessadoAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Publicacao_EnviaCadaMarcacaoComTenantEChave()
    {
        var handler = new HandlerDeTeste(HttpStatusCode.OK);

        await RodarAteOHeartbeatAsync(handler, shadowMode: false);

        // The bodies deserialize back with default options, which matches how the publisher
        // serialized them.
        var marcas = handler.Chamadas.Select(c => JsonSerializer.Deserialize<MarkRecord>(c.Corpo)!).ToList();
        Assert.Equal([1, 2, 3, 4, 5], marcas.Select(m => m.Nsr));
        Assert.All(handler.Chamadas, c =>
        {
            Assert.Equal("/api/coleta-ponto/marcacoes", c.Request.RequestUri!.AbsolutePath);
            Assert.Equal(TenantId, c.Request.Headers.GetValues("X-Tenant-Id").Single());
            Assert.Equal("chave-teste", c.Request.Headers.GetValues("X-Api-Key").Single());
        });
        Assert.All(marcas, m =>
        {
            Assert.True(AfdLineParser.TryParse(m.LinhaRegistroAfd, out var afd));
            Assert.Equal((afd.Pis, afd.DataHoraMarcacaoUtc), (m.Pis, m.DataHoraMarcacaoUtc));
            Assert.Equal("SIMULADO0000001", m.NumeroSerieRep);
        });
        Assert.False(File.Exists(ShadowPath));
        Assert.Equal(5, await NovoStateStore().GetUltimoNsrProcessadoAsync(CancellationToken.None));
    }

    [Fact]
    public async Task PublicacaoRecusada_NaoSalvaONsrEReenviaNoProximoCiclo()
    {
        // Every post gets 401, so each cycle throws at NSR 1 without saving it. Waiting for two
        // calls shows that a later cycle resent the same mark.
        var handler = new HandlerDeTeste(HttpStatusCode.Unauthorized, "chave invalida");
        using var worker = NovoWorker(handler, shadowMode: false);

        await worker.StartAsync(CancellationToken.None);
        await EsperarAsync(() => handler.Chamadas.Count >= 2);
        await worker.StopAsync(CancellationToken.None);

        Assert.All(handler.Chamadas, c => Assert.Equal(1, JsonSerializer.Deserialize<MarkRecord>(c.Corpo)!.Nsr));
        // The heartbeat is never reached and no NSR is saved. No state file is written, so the
        // store reports 0.
        Assert.Equal(0, await NovoStateStore().GetUltimoNsrProcessadoAsync(CancellationToken.None));
    }

    private async Task RodarAteOHeartbeatAsync(HandlerDeTeste handler, bool shadowMode)
    {
        // Captured before the start, so only a heartbeat from this run, meaning a completed cycle,
        // ends the wait.
        var inicio = DateTimeOffset.UtcNow;
        using var worker = NovoWorker(handler, shadowMode);
        await worker.StartAsync(CancellationToken.None);
        await EsperarAsync(() =>
        {
            try
            {
                using var estado = JsonDocument.Parse(File.ReadAllText(StatePath));
                return estado.RootElement.GetProperty("UltimoHeartbeatUtc").GetDateTimeOffset() >= inicio;
            }
            catch (Exception)
            {
                return false;
            }
        });
        await worker.StopAsync(CancellationToken.None);
    }

    private CollectorWorker NovoWorker(HandlerDeTeste handler, bool shadowMode)
    {
        // A PollIntervalSeconds of 1 keeps retries quick. The same options instance gives the
        // state store and the shadow logger the test paths.
        var collectorOptions = Microsoft.Extensions.Options.Options.Create(new CollectorOptions
        {
            PollIntervalSeconds = 1,
            ShadowMode = shadowMode,
            StateFilePath = StatePath,
            ShadowLogFilePath = ShadowPath
        });
        var innerRepOptions = Microsoft.Extensions.Options.Options.Create(new InnerRepOptions());
        var apiOptions = Microsoft.Extensions.Options.Options.Create(new DalveniaApiOptions { TenantId = TenantId, TopdataGatewayApiKey = "chave-teste" });

        return new CollectorWorker(
            NullLogger<CollectorWorker>.Instance,
            collectorOptions,
            innerRepOptions,
            new InnerRepPlusSimulatedClient(NullLogger<InnerRepPlusSimulatedClient>.Instance, innerRepOptions),
            new JsonFileCollectorStateStore(collectorOptions),
            new ShadowMarkFileLogger(collectorOptions),
            new HttpMarkPublisher(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:5000") }, apiOptions));
    }

    private JsonFileCollectorStateStore NovoStateStore() =>
        new(Microsoft.Extensions.Options.Options.Create(new CollectorOptions { StateFilePath = StatePath }));

    private static async Task EsperarAsync(Func<bool> condicao)
    {
        // Polls every 50 ms and fails the test after 20 seconds.
        var limite = DateTime.UtcNow.AddSeconds(20);
        while (!condicao())
        {
            Assert.True(DateTime.UtcNow < limite, "A condicao esperada nao ocorreu a tempo.");
            await Task.Delay(50);
        }
    }
}
