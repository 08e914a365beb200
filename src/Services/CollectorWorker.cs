/*
 * Polls a time clock in cycles, keeping progress in the state store so that a failed or
 * interrupted cycle resumes from the last saved NSR. Each cycle sets the communication parameters
 * and reads records from the NSR after the saved one. It turns parseable punch lines into
 * MarkRecord values and either shadow-logs or publishes them, saving each NSR once it is handled.
 * FinalizarLeitura closes any read that was started, and the heartbeat is saved only when a cycle
 * completes.
 */
using DALVENIA.TopdataCollectorV2.Contracts;
using DALVENIA.TopdataCollectorV2.Models;
using DALVENIA.TopdataCollectorV2.Options;
using DALVENIA.TopdataCollectorV2.Sdk;
using Microsoft.Extensions.Options;

namespace DALVENIA.TopdataCollectorV2.Services;

/// <summary>
/// Each cycle reads the clock from the NSR after the last one saved and hands every punch on,
/// saving each NSR once it is handled.
/// </summary>
public sealed class CollectorWorker : BackgroundService
{
    private readonly ILogger<CollectorWorker> _logger;
    private readonly CollectorOptions _options;
    private readonly InnerRepOptions _innerRepOptions;
    private readonly IInnerRepPlusClient _client;
    private readonly ICollectorStateStore _stateStore;
    private readonly IShadowMarkLogger _shadowLogger;
    private readonly IMarkPublisher _publisher;

    public CollectorWorker(
        ILogger<CollectorWorker> logger,
        IOptions<CollectorOptions> options,
        IOptions<InnerRepOptions> innerRepOptions,
        IInnerRepPlusClient client,
        ICollectorStateStore stateStore,
        IShadowMarkLogger shadowLogger,
        IMarkPublisher publisher)
    {
        _logger = logger;
        _options = options.Value;
        _innerRepOptions = innerRepOptions.Value;
        _client = client;
        _stateStore = stateStore;
        _shadowLogger = shadowLogger;
        _publisher = publisher;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Coletor iniciado (ShadowMode={ShadowMode}).", _options.ShadowMode);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Errors are logged and the loop goes on, except while stopping; then the filter
                // lets them propagate.
                await ExecutarCicloAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Falha no ciclo de coleta; o proximo ciclo retoma a partir do ultimo NSR salvo.");
            }

            // The delay also follows failed cycles, so retries come PollIntervalSeconds apart.
            // Cancelling the token makes the delay throw, which ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(_options.PollIntervalSeconds), stoppingToken);
        }
    }

    private async Task ExecutarCicloAsync(CancellationToken cancellationToken)
    {
        var ultimoNsr = await _stateStore.GetUltimoNsrProcessadoAsync(cancellationToken);
        var resultadoParametros = _client.DefinirParametrosComunicacao(
            _innerRepOptions.CpfResponsavel,
            _innerRepOptions.IpAddress,
            _innerRepOptions.ChaveComunicacao,
            _innerRepOptions.DesativarPing);

        // A non-success result skips the cycle before any read, so neither FinalizarLeitura nor
        // the heartbeat runs.
        if (resultadoParametros != ParametrosComunicacaoResultado.Sucesso)
        {
            _logger.LogWarning("DefinirParametrosComunicacao retornou {Resultado}; ciclo ignorado.", resultadoParametros);
            return;
        }

        var marcas = 0;
        try
        {
            // Reads at most MaxRegistrosPorCiclo records: with 5 saved and a limit of 100, it
            // reads NSRs 6 to 105.
            for (var nsr = ultimoNsr + 1; nsr <= ultimoNsr + _options.MaxRegistrosPorCiclo; nsr++)
            {
                var registro = _client.LerRegistroPorNsr(nsr);
                if (registro.AcabaramOsRegistros)
                {
                    // Stops without saving, so the next cycle asks for this NSR again.
                    break;
                }

                // Records that are absent, have no line or are rejected by the parser are not
                // sent. Their NSR is still saved below, so they are passed over for good.
                if (registro.ExisteRegistro
                    && registro.LinhaRegistro is not null
                    && AfdLineParser.TryParse(registro.LinhaRegistro, out var afd))
                {
                    var mark = new MarkRecord(
                        registro.Nsr,
                        afd.Pis,
                        afd.DataHoraMarcacaoUtc,
                        registro.LinhaRegistro,
                        string.IsNullOrWhiteSpace(registro.NumeroSerieRep) ? _innerRepOptions.EquipamentoSerial : registro.NumeroSerieRep);

                    if (_options.ShadowMode)
                    {
                        await _shadowLogger.RegistrarAsync(mark, cancellationToken);
                    }
                    else
                    {
                        // If publishing throws, this NSR is not saved, though the finally block
                        // still runs. NSRs saved earlier in this cycle stay saved, and the next
                        // cycle resends from this one.
                        await _publisher.PublicarAsync(mark, cancellationToken);
                    }

                    marcas++;
                }

                // The NSR is saved after each record. A failure between handling a mark and this
                // save sends that mark once more in the next cycle.
                await _stateStore.SalvarUltimoNsrProcessadoAsync(registro.Nsr, cancellationToken);
                if (registro.EhUltimoRegistroDaMemoria)
                {
                    break;
                }
            }
        }
        finally
        {
            _client.FinalizarLeitura();
        }

        await _stateStore.SalvarHeartbeatAsync(DateTimeOffset.UtcNow, marcas, cancellationToken);
        _logger.LogInformation("Ciclo concluido: {Marcas} marcacao(oes) coletada(s).", marcas);
    }
}
