using System.Text.Json.Serialization;

namespace CardStudio.Core.Models;

public sealed class BarcodeQrLayer : LayerBase
{
    [JsonIgnore]
    public override LayerType LayerType => LayerType.BarcodeQr;

    /// <summary>Value template supporting <c>{ColumnName}</c> tokens. Default resolves the row <c>id</c>.</summary>
    public string ValueTemplate { get; set; } = "{id}";

    /// <summary>True = QR code; false = 1-D barcode.</summary>
    public bool IsQrCode { get; set; } = true;

    /// <summary>
    /// The defaults give black modules on white. Keep the two colors far enough apart for scanners
    /// to tell them apart.
    /// </summary>
    public string ForegroundHex { get; set; } = "#000000";

    /// <summary>Quiet-zone / module-background color.</summary>
    public string BackgroundHex { get; set; } = "#FFFFFF";
}
