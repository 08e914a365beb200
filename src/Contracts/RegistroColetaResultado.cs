/*
 * Outcome of reading one NSR; the raw line and device serial default to null, and the flags depend
 * only on Status.
 */
namespace DALVENIA.TopdataCollectorV2.Contracts;

public sealed record RegistroColetaResultado(
    int Nsr,
    StatusColeta Status,
    ResultadoColeta? Resultado,
    string? LinhaRegistro = null,
    string? NumeroSerieRep = null)
{
    /// <summary>
    /// True for both finished-with-record statuses, so the last record in memory also counts as
    /// existing.
    /// </summary>
    public bool ExisteRegistro => Status is StatusColeta.FinalizadaComRegistro or StatusColeta.FinalizadaComUltimoRegistro;

    public bool EhUltimoRegistroDaMemoria => Status == StatusColeta.FinalizadaComUltimoRegistro;

    public bool AcabaramOsRegistros => Status == StatusColeta.FinalizadaSemRegistro;
}
