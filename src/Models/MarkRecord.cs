/*
 * One collected mark with its NSR, PIS, UTC time, raw AFD line and device serial.
 */
namespace DALVENIA.TopdataCollectorV2.Models;

public sealed record MarkRecord(
    int Nsr,
    string Pis,
    DateTime DataHoraMarcacaoUtc,
    string LinhaRegistroAfd,
    string NumeroSerieRep);
