/*
 * Local persistence of the activation bundle; loading yields null when nothing is available.
 */
namespace DALVENIA.TopdataCollectorV2.Activation;

public interface IActivationStateStore
{
    Task<ActivationBundle?> CarregarAsync(CancellationToken cancellationToken);
    Task SalvarAsync(ActivationBundle bundle, CancellationToken cancellationToken);
}
