/*
 * Enumerates export destinations and print-and-play paper sizes, and records an export's card
 * count and output file paths.
 */
namespace CardStudio.Export;

public enum ExportTarget
{
    PrintOnDemandPngs,
    PrintAndPlayPdf,
    TabletopSimulator,
    GameEngineJsonAndPngs,
    FoundryVttWebpZip
}

public enum PnpPaperSize
{
    UsLetter,
    A4
}

public sealed record ExportResult(
    int CardsExported,
    IReadOnlyList<string> OutputFiles);
