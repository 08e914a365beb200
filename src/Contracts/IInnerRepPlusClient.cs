/*
 * Contract for a disposable device client that accepts communication parameters, reads records one
 * NSR at a time and ends reading.
 */
namespace DALVENIA.TopdataCollectorV2.Contracts;

public interface IInnerRepPlusClient : IDisposable
{
    ParametrosComunicacaoResultado DefinirParametrosComunicacao(string cpfResponsavel, string ipAddress, string chaveComunicacao, bool desativarPing);

    RegistroColetaResultado LerRegistroPorNsr(int nsr);

    void FinalizarLeitura();
}

/// <summary>
/// Values are explicit and skip numbers, so casting an arbitrary integer can produce an unnamed
/// value.
/// </summary>
public enum ParametrosComunicacaoResultado
{
    Sucesso = 0,
    ErroIp = 1,
    ErroChaveComunicacao = 2,
    ErroPortaComunicacao = 3,
    ErroCpfResponsavel = 6,
    ErroHost = 11
}

public enum ResultadoColeta
{
    RegistroLido = 1,
    UltimoRegistroLido = 2,
    RegistroInexistente = 3,
    Erro = 4
}

/// <summary>
/// RegistroColetaResultado derives all three of its flags from these statuses alone.
/// </summary>
public enum StatusColeta
{
    EmAndamento = 1,
    FinalizadaComRegistro = 2,
    FinalizadaComUltimoRegistro = 3,
    FinalizadaSemRegistro = 4
}
