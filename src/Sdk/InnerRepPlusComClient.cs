/*
 * Drives a Windows COM SDK object, created from the configured ProgID, through late-bound dynamic
 * calls. LerRegistroPorNsr requests one NSR and polls the collection status until it leaves
 * EmAndamento. It then reads either the result code or the record line and device serial. Dispose
 * releases the COM object.
 */
using System.Runtime.InteropServices;
using DALVENIA.TopdataCollectorV2.Contracts;
using DALVENIA.TopdataCollectorV2.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DALVENIA.TopdataCollectorV2.Sdk;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class InnerRepPlusComClient : IInnerRepPlusClient
{
    private readonly ILogger<InnerRepPlusComClient> _logger;
    private readonly InnerRepOptions _options;
    private readonly dynamic _sdk;

    public InnerRepPlusComClient(
        ILogger<InnerRepPlusComClient> logger,
        IOptions<InnerRepOptions> options)
    {
        // This check runs before any registry lookup, so a non-Windows host gets
        // PlatformNotSupportedException rather than a COM error.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("O SDK COM Inner Rep Plus so pode ser usado em Windows.");
        }

        _logger = logger;
        _options = options.Value;
        // An unregistered ProgID and a null instance both throw here, so a constructed client
        // never holds a null SDK object.
        var progIdType = Type.GetTypeFromProgID(_options.ComProgId)
            ?? throw new InvalidOperationException(
                $"ProgID '{_options.ComProgId}' nao esta registrado neste host. Registre SDK_Inner_Rep.dll (RegAsm /codebase) antes de usar ModoCliente=Com.");

        _sdk = Activator.CreateInstance(progIdType)
            ?? throw new InvalidOperationException($"Nao foi possivel instanciar o objeto COM '{_options.ComProgId}'.");
    }

    public ParametrosComunicacaoResultado DefinirParametrosComunicacao(
        string cpfResponsavel,
        string ipAddress,
        string chaveComunicacao,
        bool desativarPing)
    {
        int result = _sdk.DefinirParametrosComunicacao(
            cpfResponsavel,
            ipAddress,
            chaveComunicacao,
            desativarPing ? 1 : 0);

        // The SDK's integer is cast directly to the enum, so a code outside its named values
        // passes through unnamed.
        var enumResult = (ParametrosComunicacaoResultado)result;
        _logger.LogInformation("DefinirParametrosComunicacao -> {Resultado}", enumResult);
        return enumResult;
    }

    public RegistroColetaResultado LerRegistroPorNsr(int nsr)
    {
        _sdk.SolicitarRegistroNSR(nsr);

        StatusColeta status;
        // Status is polled back to back with no delay or timeout, and the loop exits only when the
        // SDK reports something other than EmAndamento.
        do
        {
            status = (StatusColeta)(int)_sdk.LerStatusColeta();
        }
        while (status == StatusColeta.EmAndamento);

        // Only FinalizadaSemRegistro reads the SDK's result code. Every other finished status is
        // reported as RegistroLido with a line and serial.
        if (status == StatusColeta.FinalizadaSemRegistro)
        {
            var resultado = (ResultadoColeta)(int)_sdk.LerResultadoColeta();
            return new RegistroColetaResultado(nsr, status, resultado, null, null);
        }

        string linha = _sdk.LerRegistroLinha();
        string numeroSerie = _sdk.LerNumSerieREP();
        return new RegistroColetaResultado(nsr, status, ResultadoColeta.RegistroLido, linha, numeroSerie);
    }

    public void FinalizarLeitura()
    {
        _sdk.FinalizarLeitura();
    }

    public void Dispose()
    {
        // The dynamic field is cast to object so that Marshal can test it, and ReleaseComObject
        // runs only for a real COM instance.
        var target = (object)_sdk;
        if (Marshal.IsComObject(target))
        {
            Marshal.ReleaseComObject(target);
        }
    }
}
