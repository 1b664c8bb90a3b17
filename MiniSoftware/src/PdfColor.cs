using System.Globalization;

namespace MiniSoftware;

/// <summary>
/// RGB colour for PDF text, each channel 0..1; FromHex gives null for "auto" or no value (black).
/// </summary>
internal sealed record PdfColor(float R, float G, float B)
{
    public static PdfColor? FromHex(string? hex)
    {
        if (string.IsNullOrEmpty(hex) || hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v))
            return null;
        return new PdfColor((v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
    }
}
