/*
 * Starts the collector host. When activation is enabled, it first gets the activation data and
 * layers it onto configuration. It then registers the options, a clock client chosen by mode, the
 * state store, the shadow logger, the HTTP publisher and the polling worker, and runs until
 * shutdown. Activation has to finish before the host is built, so that the options bound for the
 * services see the layered values.
 */
using DALVENIA.TopdataCollectorV2.Activation;
using DALVENIA.TopdataCollectorV2.Contracts;
using DALVENIA.TopdataCollectorV2.Options;
using DALVENIA.TopdataCollectorV2.Sdk;
using DALVENIA.TopdataCollectorV2.Services;
using Microsoft.Extensions.Options;

var builder = Host.CreateApplicationBuilder(args);

// Read straight from configuration because no service provider exists yet; a missing section gives
// default options.
var ativacao = builder.Configuration.GetSection(ActivationOptions.SectionName).Get<ActivationOptions>() ?? new ActivationOptions();
if (ativacao.Enabled)
{
    var api = builder.Configuration.GetSection(DalveniaApiOptions.SectionName).Get<DalveniaApiOptions>() ?? new DalveniaApiOptions();
    using var httpClient = new HttpClient { BaseAddress = new Uri(api.BaseUrl) };
    // The tests show how this behaves. A saved state is reused without calling the server. A blank
    // code with nothing saved gives null without a request. A refused redemption throws, which
    // stops startup here.
    var bundle = await ActivationBootstrapper.EnsureActivatedAsync(
        new HttpActivationClient(httpClient),
        new JsonFileActivationStateStore(ativacao.StateFilePath),
        ativacao.Codigo,
        Environment.MachineName,
        Console.WriteLine,
        CancellationToken.None);

    // Activation pending: nothing to collect until a code is configured.
    if (bundle is null)
    {
        return;
    }

    // This source is added after the default ones, so these keys override the same keys from
    // appsettings or the environment. The Guid company id becomes the tenant that is sent as
    // X-Tenant-Id.
    builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["InnerRep:CpfResponsavel"] = bundle.CpfResponsavel,
        ["InnerRep:IpAddress"] = bundle.IpAddress,
        ["InnerRep:ChaveComunicacao"] = bundle.ChaveComunicacao,
        ["InnerRep:EquipamentoSerial"] = bundle.EquipamentoSerial,
        ["DalveniaApi:TopdataGatewayApiKey"] = bundle.TopdataGatewayApiKey,
        ["DalveniaApi:TenantId"] = bundle.EmpresaId.ToString()
    });
}

builder.Services.Configure<CollectorOptions>(builder.Configuration.GetSection(CollectorOptions.SectionName));
builder.Services.Configure<DalveniaApiOptions>(builder.Configuration.GetSection(DalveniaApiOptions.SectionName));
builder.Services.Configure<InnerRepOptions>(builder.Configuration.GetSection(InnerRepOptions.SectionName));
builder.Services.Configure<ActivationOptions>(builder.Configuration.GetSection(ActivationOptions.SectionName));

// Only "Com", in any letter case, selects the COM client; a missing or other value falls back to
// the simulated clock.
if (string.Equals(builder.Configuration[$"{InnerRepOptions.SectionName}:ModoCliente"], "Com", StringComparison.OrdinalIgnoreCase))
{
    builder.Services.AddSingleton<IInnerRepPlusClient, InnerRepPlusComClient>();
}
else
{
    builder.Services.AddSingleton<IInnerRepPlusClient, InnerRepPlusSimulatedClient>();
}

builder.Services.AddSingleton<ICollectorStateStore, JsonFileCollectorStateStore>();
builder.Services.AddSingleton<IShadowMarkLogger, ShadowMarkFileLogger>();
// One shared client whose base address comes from the bound options; HttpMarkPublisher receives it
// through its constructor.
builder.Services.AddSingleton(sp => new HttpClient
{
    BaseAddress = new Uri(sp.GetRequiredService<IOptions<DalveniaApiOptions>>().Value.BaseUrl)
});
builder.Services.AddSingleton<IMarkPublisher, HttpMarkPublisher>();
builder.Services.AddHostedService<CollectorWorker>();

builder.Build().Run();
