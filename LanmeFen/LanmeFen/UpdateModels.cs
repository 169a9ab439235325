using System.Text.Json.Serialization;

namespace LanmeFen;

/// <summary>
/// Shape of the server's JSON answer to an update check, bound by System.Text.Json through the
/// JsonPropertyName keys.
/// </summary>
public class UpdateCheckResult
{
    [JsonPropertyName("hasUpdate")]
    public bool HasUpdate { get; set; }

    [JsonPropertyName("latestVersion")]
    public string LatestVersion { get; set; } = "";

    [JsonPropertyName("isImportant")]
    public bool IsImportant { get; set; }

    /// <summary>
    /// Stays null when the answer has no "releaseNotes" key, since no default is set.
    /// </summary>
    [JsonPropertyName("releaseNotes")]
    public List<ReleaseNote> ReleaseNotes { get; set; }

    /// <summary>
    /// Nullable; absent when no file list is sent.
    /// </summary>
    [JsonPropertyName("files")]
    public UpdateFiles? Files { get; set; }

    [JsonPropertyName("totalSize")]
    public long TotalSize { get; set; }
}

public class UpdateFiles
{
    [JsonPropertyName("added")]
    public List<FileItem> Added { get; set; }

    [JsonPropertyName("modified")]
    public List<FileItem> Modified { get; set; }

    [JsonPropertyName("deleted")]
    public List<DeletedFile> Deleted { get; set; }
}

public class DeletedFile
{
    [JsonPropertyName("filePath")]
    public string FilePath { get; set; } = "";
}

public class ReleaseNoteItem
{
    public string Version { get; set; } = "";
    public string DateText { get; set; } = "";
    public string Content { get; set; } = "";
    /// <summary>
    /// Collapsed by default, so the important marker shows only when set.
    /// </summary>
    public System.Windows.Visibility ImportantVisible { get; set; } = System.Windows.Visibility.Collapsed;
}
