/*
 * Collector settings with defaults: a 10-second poll interval, a per-cycle record limit of 200,
 * shadow mode off, and relative state and shadow-log paths.
 */
namespace DALVENIA.TopdataCollectorV2.Options;

public sealed class CollectorOptions
{
    public const string SectionName = "Collector";

    public int PollIntervalSeconds { get; set; } = 10;

    public int MaxRegistrosPorCiclo { get; set; } = 200;

    public bool ShadowMode { get; set; }

    public string StateFilePath { get; set; } = "state/topdata-collector-v2.state.json";

    public string ShadowLogFilePath { get; set; } = "logs/shadow-marks.jsonl";
}
