// Stand-in for the DALVENIA central API, so the collector can publish and activate on this machine.
// It serves only the two endpoints the collector calls: redeeming an activation code and receiving
// punches. Activation entries come from ativacoes.json beside this file; a code is spent in memory.
using System.Collections.Concurrent;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var ativacoes = JsonSerializer.Deserialize<List<Ativacao>>(
    File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "ativacoes.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
var resgatados = new ConcurrentDictionary<string, string>();
var marcacoesPath = Path.Combine(app.Environment.ContentRootPath, "marcacoes-recebidas.jsonl");
var gravacao = new SemaphoreSlim(1, 1);
app.Logger.LogInformation("Marcacoes aceitas sao gravadas em {Path}", marcacoesPath);

app.MapPost("/api/coleta-ponto/ativacao-coletor/resgatar", (PedidoResgate pedido) =>
{
    var ativacao = ativacoes.FirstOrDefault(a => a.Codigo == pedido.Codigo);
    if (ativacao is null)
    {
        return Results.NotFound(new { mensagem = "Codigo de ativacao desconhecido." });
    }

    if (!resgatados.TryAdd(ativacao.Codigo, pedido.HostName ?? string.Empty))
    {
        return Results.Conflict(new { mensagem = $"Codigo de ativacao ja resgatado por '{resgatados[ativacao.Codigo]}'." });
    }

    app.Logger.LogInformation("Codigo {Codigo} resgatado por {HostName}", ativacao.Codigo, pedido.HostName);
    return Results.Ok(new { dados = ativacao });
});

app.MapPost("/api/coleta-ponto/marcacoes", async (HttpRequest request, JsonElement marcacao) =>
{
    var tenantId = request.Headers["X-Tenant-Id"].ToString();
    var apiKey = request.Headers["X-Api-Key"].ToString();
    if (!ativacoes.Any(a => a.EmpresaId.ToString().Equals(tenantId, StringComparison.OrdinalIgnoreCase) && a.TopdataGatewayApiKey == apiKey))
    {
        app.Logger.LogWarning("Marcacao recusada: tenant '{TenantId}' e chave nao conferem.", tenantId);
        return Results.Unauthorized();
    }

    await gravacao.WaitAsync();
    try
    {
        await File.AppendAllTextAsync(marcacoesPath, JsonSerializer.Serialize(marcacao) + Environment.NewLine);
    }
    finally
    {
        gravacao.Release();
    }

    app.Logger.LogInformation("Marcacao recebida do tenant {TenantId}: {Marcacao}", tenantId, marcacao);
    return Results.Ok();
});

app.Run();

record Ativacao(
    string Codigo,
    Guid EmpresaId,
    string TopdataGatewayApiKey,
    string EquipamentoSerial,
    string CpfResponsavel,
    string ChaveComunicacao,
    string IpAddress,
    int Porta);

record PedidoResgate(string? Codigo, string? HostName);
