/*
 * Appends each mark to the configured shadow log as one JSON line stamped with the current UTC
 * time, creating the folder first when the path names one.
 */
using System.Text;
using System.Text.Json;
using DALVENIA.TopdataCollectorV2.Contracts;
using DALVENIA.TopdataCollectorV2.Models;
using DALVENIA.TopdataCollectorV2.Options;
using Microsoft.Extensions.Options;

namespace DALVENIA.TopdataCollectorV2.Services;

public sealed class ShadowMarkFileLogger : IShadowMarkLogger
{
    private readonly string _path;
    /// <summary>
    /// A one-slot semaphore serializes appends from concurrent calls, so lines written by this
    /// instance never interleave.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public ShadowMarkFileLogger(IOptions<CollectorOptions> options)
    {
        _path = options.Value.ShadowLogFilePath;
    }

    public async Task RegistrarAsync(MarkRecord mark, CancellationToken cancellationToken)
    {
        var linha = JsonSerializer.Serialize(new
        {
            RegisteredAtUtc = DateTimeOffset.UtcNow,
            mark.Nsr,
            mark.Pis,
            mark.DataHoraMarcacaoUtc,
            mark.NumeroSerieRep
        });

        // Serialization happens before the lock is taken. Cancellation during the wait throws
        // before anything is written.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // A bare file name has no directory part, so no folder is created and the relative
            // path resolves against the working directory.
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            await File.AppendAllTextAsync(_path, linha + Environment.NewLine, Encoding.UTF8, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }
}
