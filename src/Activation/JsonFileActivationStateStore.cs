/*
 * Stores the activation bundle as indented JSON in one file at the given path. It reads the bundle
 * back with default serializer options.
 */
using System.Text.Json;

namespace DALVENIA.TopdataCollectorV2.Activation;

public sealed class JsonFileActivationStateStore : IActivationStateStore
{
    private readonly string _path;

    public JsonFileActivationStateStore(string path)
    {
        _path = path;
    }

    public async Task<ActivationBundle?> CarregarAsync(CancellationToken cancellationToken)
    {
        // A missing file yields null, which the bootstrapper treats as not yet activated.
        if (!File.Exists(_path))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(_path, cancellationToken);
        return JsonSerializer.Deserialize<ActivationBundle>(json);
    }

    public async Task SalvarAsync(ActivationBundle bundle, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, so creation is skipped and the path resolves
        // against the current directory.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(bundle, new JsonSerializerOptions { WriteIndented = true });
        // Any existing file is overwritten completely.
        await File.WriteAllTextAsync(_path, json, cancellationToken);
    }
}
