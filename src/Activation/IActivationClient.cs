/*
 * Contract for exchanging an activation code and host name for an ActivationBundle.
 */
namespace DALVENIA.TopdataCollectorV2.Activation;

public interface IActivationClient
{
    Task<ActivationBundle> ResgatarAsync(string codigo, string hostName, CancellationToken cancellationToken);
}
