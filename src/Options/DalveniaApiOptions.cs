namespace DALVENIA.TopdataCollectorV2.Options;

/// <summary>
/// API connection settings: a base URL defaulting to a loopback address on port 5000, a tenant id
/// and a gateway key.
/// </summary>
public sealed class DalveniaApiOptions
{
    public const string SectionName = "DalveniaApi";

    public string BaseUrl { get; set; } = "http://127.0.0.1:5000";

    public string TenantId { get; set; } = string.Empty;

    public string TopdataGatewayApiKey { get; set; } = string.Empty;
}
