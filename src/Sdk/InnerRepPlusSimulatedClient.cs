/*
 * Simulates the device client without hardware by serving five synthetic records.
 * DefinirParametrosComunicacao only sets a flag, which LerRegistroPorNsr requires before reading.
 * NSRs above five return RegistroInexistente, and each served line uses the layout that
 * AfdLineParser accepts.
 */
using DALVENIA.TopdataCollectorV2.Contracts;
using DALVENIA.TopdataCollectorV2.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DALVENIA.TopdataCollectorV2.Sdk;

public sealed class InnerRepPlusSimulatedClient : IInnerRepPlusClient
{
    private readonly ILogger<InnerRepPlusSimulatedClient> _logger;
    private readonly int _totalRegistrosSimulados;
    private bool _parametrosDefinidos;

    public InnerRepPlusSimulatedClient(
        ILogger<InnerRepPlusSimulatedClient> logger,
        IOptions<InnerRepOptions> options)
    {
        _logger = logger;
        // The options are accepted but not read, and the record count is fixed at 5.
        _totalRegistrosSimulados = 5;
    }

    public ParametrosComunicacaoResultado DefinirParametrosComunicacao(
        string cpfResponsavel,
        string ipAddress,
        string chaveComunicacao,
        bool desativarPing)
    {
        _parametrosDefinidos = true;
        _logger.LogInformation(
            "[SIMULADO] DefinirParametrosComunicacao(cpf={Cpf}, ip={Ip}) -> Sucesso",
            cpfResponsavel,
            ipAddress);

        return ParametrosComunicacaoResultado.Sucesso;
    }

    public RegistroColetaResultado LerRegistroPorNsr(int nsr)
    {
        // Reading before DefinirParametrosComunicacao has been called throws
        // InvalidOperationException.
        if (!_parametrosDefinidos)
        {
            throw new InvalidOperationException("DefinirParametrosComunicacao deve ser chamado antes da leitura.");
        }

        if (nsr > _totalRegistrosSimulados)
        {
            return new RegistroColetaResultado(
                Nsr: nsr,
                Status: StatusColeta.FinalizadaSemRegistro,
                Resultado: ResultadoColeta.RegistroInexistente);
        }

        // NSR 5 reports FinalizadaComUltimoRegistro and lower NSRs report FinalizadaComRegistro;
        // all of them return a line and RegistroLido.
        var status = nsr == _totalRegistrosSimulados ? StatusColeta.FinalizadaComUltimoRegistro : StatusColeta.FinalizadaComRegistro;
        return new RegistroColetaResultado(
            Nsr: nsr,
            Status: status,
            Resultado: ResultadoColeta.RegistroLido,
            LinhaRegistro: FormatarLinhaAfdFake(nsr),
            NumeroSerieRep: "SIMULADO0000001");
    }

    public void FinalizarLeitura()
    {
        _logger.LogInformation("[SIMULADO] FinalizarLeitura()");
    }

    public void Dispose()
    {
    }

    private static string FormatarLinhaAfdFake(int nsr)
    {
        var nsrToken = nsr.ToString("D9");
        // NSR n is stamped n minutes before now at UTC-3. The time plus its -0300 suffix is 24
        // characters, which exactly fills the parser's date slice.
        var dataHora = DateTimeOffset.UtcNow.AddMinutes(-nsr).ToOffset(TimeSpan.FromHours(-3));
        var data = dataHora.ToString("yyyy-MM-ddTHH:mm:ss") + "-0300";
        // This builds 11 digits, for example 00052990003 for NSR 3, which the parser picks up as
        // the PIS.
        var pis = "0005299" + nsr.ToString("D4");
        // The line is laid out as NSR, type 3, date, PIS and D362. The parser trims the space
        // before the PIS, and D362 has no 11-digit run.
        return $"{nsrToken}3{data} {pis} D362";
    }
}
