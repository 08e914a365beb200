/*
 * Device client settings: the client mode, which defaults to Simulado, and the communication
 * parameters and COM ProgID the clients use.
 */
namespace DALVENIA.TopdataCollectorV2.Options;

public sealed class InnerRepOptions
{
    public const string SectionName = "InnerRep";

    public string ModoCliente { get; set; } = "Simulado";

    public string CpfResponsavel { get; set; } = string.Empty;

    public string IpAddress { get; set; } = string.Empty;

    public string ChaveComunicacao { get; set; } = string.Empty;

    public string EquipamentoSerial { get; set; } = string.Empty;

    /// <summary>
    /// InnerRepPlusComClient resolves this ProgID in the registry to create its COM object.
    /// </summary>
    public string ComProgId { get; set; } = "SDK_Inner_Rep.SDK";

    public bool DesativarPing { get; set; }
}
