/*
 * Holds properties of a video stream: frame width and height, pixel format, colour description
 * fields, signal peak, frame rate and a dynamic range label.
 */
namespace App.Configuration;

public class VideoInfo
{
    public int Width { get; set; }

    public int Height { get; set; }

    public string PixelFormat { get; set; } = Resources2.LocalizedStrings.av();

    public string ColorGamut { get; set; } = Resources2.LocalizedStrings.av();

    public string Gamma { get; set; } = Resources2.LocalizedStrings.av();

    public string Primaries { get; set; } = Resources2.LocalizedStrings.av();

    public string ColorMatrix { get; set; } = Resources2.LocalizedStrings.av();

    public double SigPeak { get; set; }

    public double Fps { get; set; }

    /// <summary>
    /// Unlike the other string properties, which are initialised from av(), this default comes from
    /// ng().
    /// </summary>
    public string DynamicRange { get; set; } = Resources2.LocalizedStrings.ng();
}
