/*
 * Contract for recording a collected mark, separately from publishing it.
 */
using DALVENIA.TopdataCollectorV2.Models;

namespace DALVENIA.TopdataCollectorV2.Contracts;

public interface IShadowMarkLogger
{
    Task RegistrarAsync(MarkRecord mark, CancellationToken cancellationToken);
}
