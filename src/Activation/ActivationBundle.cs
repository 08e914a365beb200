/*
 * Settings returned by activation and persisted as JSON; property names define the saved file's
 * shape.
 */
namespace DALVENIA.TopdataCollectorV2.Activation;

public sealed record ActivationBundle(
    Guid EmpresaId,
    string TopdataGatewayApiKey,
    string EquipamentoSerial,
    string CpfResponsavel,
    string ChaveComunicacao,
    string IpAddress,
    int Porta);
