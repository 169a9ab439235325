using System.Text.Json.Serialization;

namespace LanmeFen;

/// <summary>
/// One entry of the check answer's "releaseNotes": a version between the installed and the
/// latest one. The window shows it as a ReleaseNoteItem.
/// </summary>
public class ReleaseNote
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    /// <summary>
    /// "yyyy-MM-dd" as the server sends it; empty when the release has no date.
    /// </summary>
    [JsonPropertyName("releaseDate")]
    public string ReleaseDate { get; set; } = "";

    [JsonPropertyName("content")]
    public string Content { get; set; } = "";

    [JsonPropertyName("isImportant")]
    public bool IsImportant { get; set; }
}
