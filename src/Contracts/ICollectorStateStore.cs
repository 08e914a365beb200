/*
 * Persistence contract for the last processed NSR and for a heartbeat holding a timestamp and the
 * number of marks in the latest cycle.
 */
namespace DALVENIA.TopdataCollectorV2.Contracts;

public interface ICollectorStateStore
{
    Task<int> GetUltimoNsrProcessadoAsync(CancellationToken cancellationToken);

    Task SalvarUltimoNsrProcessadoAsync(int nsr, CancellationToken cancellationToken);

    Task SalvarHeartbeatAsync(DateTimeOffset momentoUtc, int marcasNoUltimoCiclo, CancellationToken cancellationToken);
}
