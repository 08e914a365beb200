/*
 * Each operation loads the whole file and writes it back whole. Saving the NSR therefore keeps the
 * heartbeat fields, and saving the heartbeat keeps the NSR.
 */
using System.Text.Json;
using DALVENIA.TopdataCollectorV2.Contracts;
using DALVENIA.TopdataCollectorV2.Options;
using Microsoft.Extensions.Options;

namespace DALVENIA.TopdataCollectorV2.Services;

/// <summary>
/// Keeps the last processed NSR and the last heartbeat together in one JSON file.
/// </summary>
public sealed class JsonFileCollectorStateStore : ICollectorStateStore
{
    private readonly string _path;

    public JsonFileCollectorStateStore(IOptions<CollectorOptions> options)
    {
        _path = options.Value.StateFilePath;
    }

    /// <summary>
    /// Gives 0 when no file exists yet, so the worker's first cycle starts at NSR 1.
    /// </summary>
    public async Task<int> GetUltimoNsrProcessadoAsync(CancellationToken cancellationToken)
    {
        var estado = await CarregarAsync(cancellationToken);
        return estado.UltimoNsrProcessado;
    }

    public async Task SalvarUltimoNsrProcessadoAsync(int nsr, CancellationToken cancellationToken)
    {
        var estado = await CarregarAsync(cancellationToken);
        await SalvarAsync(estado with { UltimoNsrProcessado = nsr }, cancellationToken);
    }

    public async Task SalvarHeartbeatAsync(DateTimeOffset momentoUtc, int marcasNoUltimoCiclo, CancellationToken cancellationToken)
    {
        var estado = await CarregarAsync(cancellationToken);
        await SalvarAsync(estado with { UltimoHeartbeatUtc = momentoUtc, MarcasNoUltimoCiclo = marcasNoUltimoCiclo }, cancellationToken);
    }

    private async Task<EstadoColetor> CarregarAsync(CancellationToken cancellationToken)
    {
        // A missing file means nothing was processed yet.
        if (!File.Exists(_path))
        {
            return new EstadoColetor(0, null, 0);
        }

        var json = await File.ReadAllTextAsync(_path, cancellationToken);
        // A file holding the JSON literal null also deserializes to null and gives the empty
        // state.
        return JsonSerializer.Deserialize<EstadoColetor>(json) ?? new EstadoColetor(0, null, 0);
    }

    private async Task SalvarAsync(EstadoColetor estado, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, so nothing is created and the file goes to the
        // current directory.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Property names are written as declared in the record, such as "UltimoHeartbeatUtc",
        // which the worker tests read straight from the file.
        var json = JsonSerializer.Serialize(estado, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_path, json, cancellationToken);
    }

    private sealed record EstadoColetor(int UltimoNsrProcessado, DateTimeOffset? UltimoHeartbeatUtc, int MarcasNoUltimoCiclo);
}
