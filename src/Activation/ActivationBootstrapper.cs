/*
 * Returns the collector's activation settings. A bundle already saved by the state store is
 * preferred. Otherwise the configured code is redeemed through the client and the result is saved.
 */
namespace DALVENIA.TopdataCollectorV2.Activation;

public static class ActivationBootstrapper
{
    public static async Task<ActivationBundle?> EnsureActivatedAsync(
        IActivationClient client,
        IActivationStateStore stateStore,
        string codigo,
        string hostName,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        var existente = await stateStore.CarregarAsync(cancellationToken);
        // A saved bundle wins even when a code is configured, so the code is ignored once
        // activation has been stored.
        if (existente is not null)
        {
            log("Coletor ja ativado anteriormente; usando configuracao local salva.");
            return existente;
        }

        if (string.IsNullOrWhiteSpace(codigo))
        {
            log("ATIVACAO PENDENTE: nenhum codigo de ativacao configurado. Configure 'Activation:Codigo' e reinicie o servico.");
            // Null means "not activated yet" and must be handled by the caller; no exception is
            // raised for a missing code.
            return null;
        }

        log("Resgatando codigo de ativacao junto a API DALVENIA...");
        var bundle = await client.ResgatarAsync(codigo.Trim(), hostName, cancellationToken);
        // The bundle is saved before returning so the next start takes the early return above. If
        // redeeming throws, nothing is saved.
        await stateStore.SalvarAsync(bundle, cancellationToken);
        log("Ativacao concluida com sucesso. Configuracao salva localmente.");
        return bundle;
    }
}
