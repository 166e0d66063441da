/*
 * Holds descriptive data for one media track: its numeric id, type, title, language and codec,
 * plus flags for whether it is selected and whether it is external.
 */
namespace App.Configuration;

public class TrackInfo
{
    public int Id { get; set; }

    public string Type { get; set; } = Resources2.LocalizedStrings.av();

    public string Title { get; set; } = Resources2.LocalizedStrings.av();

    public string Lang { get; set; } = Resources2.LocalizedStrings.av();

    public string Codec { get; set; } = Resources2.LocalizedStrings.av();

    public bool Selected { get; set; }

    public bool External { get; set; }
}
