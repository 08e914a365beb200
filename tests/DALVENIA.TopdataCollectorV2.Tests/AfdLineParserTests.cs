/*
 * Checks which AFD lines AfdLineParser accepts. In the test data, the first nine characters are
 * the NSR and the tenth is the record type, followed by a timestamp with an offset and an
 * eleven-digit PIS.
 */
using DALVENIA.TopdataCollectorV2.Sdk;

namespace DALVENIA.TopdataCollectorV2.Tests;

public sealed class AfdLineParserTests
{
    /// <summary>
    /// The offsets are applied: 09:15 at -0300 becomes 12:15 UTC, and 23:30 at +0100 becomes 22:30
    /// UTC.
    /// </summary>
    [Theory]
    [InlineData("0000000123" + "2026-12-13T09:15:00-0300" + " 12345678901 D362", "000000012", "12345678901", "2026-12-13T12:15:00Z")]
    [InlineData("0000000455" + "2026-12-13T23:30:00+0100" + " I 98765432109 Fulano", "000000045", "98765432109", "2026-12-13T22:30:00Z")]
    public void AceitaTipos3E5ConvertendoParaUtc(string linha, string nsr, string pis, string utc)
    {
        Assert.True(AfdLineParser.TryParse(linha, out var registro));
        Assert.Equal(new AfdRegistro(nsr, pis, DateTime.Parse(utc).ToUniversalTime()), registro);
    }

    /// <summary>
    /// In order, the rejected lines are: type 4, a nine-digit PIS, an all-nines NSR, text without a
    /// PIS, and a letter in the NSR.
    /// </summary>
    [Theory]
    [InlineData("0000000124" + "2026-12-13T09:15:00-0300" + " 12345678901 D362")]
    [InlineData("0000000123" + "2026-12-13T09:15:00-0300" + " 123456789")]
    [InlineData("9999999993" + "2026-12-13T09:15:00-0300" + " 12345678901 D362")]
    [InlineData("0000000123" + "2026-12-13T09:15:00-0300" + " SEM PIS NESTA LINHA")]
    [InlineData("00000A0123" + "2026-12-13T09:15:00-0300" + " 12345678901 D362")]
    public void RecusaOutrosTiposLinhasCurtasEncerramentoESemPis(string linha)
    {
        Assert.False(AfdLineParser.TryParse(linha, out _));
    }
}
