using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Services.Offline;

// Saves content to this device so it opens without a connection. Downloads run one at a time: a
// second request waits, and says so, until the current one is done.
public class OfflineDownloadManager
{
    private static readonly SemaphoreSlim OneAtATime = new(1, 1);
    private readonly DrmApiService _drmApi = new();

    // Saved copies are named by content id, with the content type as the extension.
    private static string FolderFor(Guid userId, string courseId) =>
        Directory.CreateDirectory(Path.Combine(FileSystem.AppDataDirectory, "downloads", userId.ToString("N"),
            Uri.EscapeDataString(courseId))).FullName;

    public string? FindSavedCopy(Guid userId, string courseId, int courseContentId) =>
        Directory.EnumerateFiles(FolderFor(userId, courseId), $"{courseContentId}.*").FirstOrDefault();

    public async Task<(bool, string?)> DownloadAsync(Guid userId, int courseContentId, string contentType, string courseId,
        string title, Action<string> progress, bool watermarkEnabled, string? watermarkText)
    {
        if (!await OneAtATime.WaitAsync(0))
        {
            progress("Waiting for the current download to finish…");
            await OneAtATime.WaitAsync();
        }
        try
        {
            progress($"Downloading {title}…");
            var watermark = await WatermarkResolver.ResolveAsync(watermarkEnabled, watermarkText);
            var (ok, message, bytes) = await _drmApi.DownloadContentAsync(courseContentId, watermark);
            if (!ok || bytes is null) return (false, message);
            var path = Path.Combine(FolderFor(userId, courseId), $"{courseContentId}.{contentType.Trim().ToLowerInvariant()}");
            await File.WriteAllBytesAsync(path, bytes);
            return (true, null);
        }
        finally
        {
            OneAtATime.Release();
        }
    }
}
