/*
 * Settings for the section named by SectionName: an enable flag, a code, and the path of an
 * activation state file.
 */
namespace DALVENIA.TopdataCollectorV2.Options;

public sealed class ActivationOptions
{
    public const string SectionName = "Activation";

    public bool Enabled { get; set; }

    public string Codigo { get; set; } = string.Empty;

    public string StateFilePath { get; set; } = "state/activation-state.json";
}
