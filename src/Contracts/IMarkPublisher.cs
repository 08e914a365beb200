/*
 * Contract for sending one collected mark onward, asynchronously and cancellably.
 */
using DALVENIA.TopdataCollectorV2.Models;

namespace DALVENIA.TopdataCollectorV2.Contracts;

public interface IMarkPublisher
{
    Task PublicarAsync(MarkRecord mark, CancellationToken cancellationToken);
}
