using System.Text.Json.Serialization;

namespace LanmeFen;

/// <summary>
/// An added or modified file of a release. FilePath is relative with '/' separators, Md5 is
/// lowercase hex; both are checked before the file replaces the local copy.
/// </summary>
public class FileItem
{
    [JsonPropertyName("filePath")]
    public string FilePath { get; set; } = "";

    [JsonPropertyName("fileSize")]
    public long FileSize { get; set; }

    [JsonPropertyName("md5")]
    public string Md5 { get; set; } = "";
}
