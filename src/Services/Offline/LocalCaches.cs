/*
 * File-backed stores in the app data folder that keep what the app needs across runs and offline.
 * HighWaterFileCache holds one JSON map from user and content keys to numbers; the watched-seconds
 * and open-count caches each wrap their own instance and file, so each has its own lock. Course
 * details and the signed-in profile are whole-file JSON snapshots: a save overwrites, and loading
 * a missing file gives null.
 */
using System.Text.Json;
using WelriNix.Maui.Student.Services.Api;

namespace WelriNix.Maui.Student.Services.Offline;

// Numbers per student and content kept in one JSON file under AppDataDirectory. They only ever rise,
// so a stale server answer never takes back progress this device already knows about.
internal sealed class HighWaterFileCache(string fileName)
{
    /// <summary>
    /// Serializes the read-modify-write on this instance's file, so two seeds can't both read the
    /// old map and one overwrite the other.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private string FilePath => Path.Combine(FileSystem.AppDataDirectory, fileName);

    /// <summary>
    /// The Guid in "N" form (32 hex digits, no hyphens) joins the content id with a colon, keeping
    /// each user's numbers apart.
    /// </summary>
    private static string Key(Guid userId, int contentId) => $"{userId:N}:{contentId}";

    public async Task SeedIfHigherAsync(Guid userId, int contentId, double value)
    {
        await _gate.WaitAsync();
        try
        {
            var all = await ReadAsync();
            // An equal value also returns without writing; e.g. known 120 with value 90 keeps 120,
            // while value 150 replaces it.
            if (all.TryGetValue(Key(userId, contentId), out var known) && known >= value) return;
            all[Key(userId, contentId)] = value;
            // The whole map is rewritten on every raise.
            await File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(all));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<double> GetAsync(Guid userId, int contentId)
    {
        await _gate.WaitAsync();
        try
        {
            // An unknown key gives 0.
            return (await ReadAsync()).GetValueOrDefault(Key(userId, contentId));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A missing file, or one holding JSON null, yields an empty map; callers hold _gate while this
    /// runs.
    /// </summary>
    private async Task<Dictionary<string, double>> ReadAsync() =>
        File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, double>>(await File.ReadAllTextAsync(FilePath)) ?? new()
            : new();
}

public static class ContentWatchedSecondsCache
{
    private static readonly HighWaterFileCache Store = new("content_watched_seconds.json");

    public static Task SeedIfHigherAsync(Guid userId, int courseContentId, double watchedSeconds) =>
        Store.SeedIfHigherAsync(userId, courseContentId, watchedSeconds);

    public static Task<double> GetAsync(Guid userId, int courseContentId) => Store.GetAsync(userId, courseContentId);
}

public static class ContentOpenCountCache
{
    private static readonly HighWaterFileCache Store = new("content_open_counts.json");

    public static Task SeedIfHigherAsync(Guid userId, int courseContentId, int opens) =>
        Store.SeedIfHigherAsync(userId, courseContentId, opens);

    /// <summary>
    /// Counts go in as whole numbers, so the cast back returns the same int; an unknown content
    /// gives 0.
    /// </summary>
    public static async Task<int> GetAsync(Guid userId, int courseContentId) =>
        (int)await Store.GetAsync(userId, courseContentId);
}

// The last course detail the server gave, so the course can still be reviewed offline.
public static class CourseDetailCache
{
    /// <summary>
    /// Escaping keeps the course id inside one file name, e.g. "a/b" becomes "a%2Fb".
    /// </summary>
    private static string PathFor(Guid userId, string courseId) =>
        Path.Combine(FileSystem.AppDataDirectory, $"course_{userId:N}_{Uri.EscapeDataString(courseId)}.json");

    public static async Task<StudentCourseDto?> LoadAsync(Guid userId, string courseId)
    {
        var path = PathFor(userId, courseId);
        // No saved snapshot gives null.
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<StudentCourseDto>(await File.ReadAllTextAsync(path));
    }

    /// <summary>
    /// Overwrites any earlier snapshot for the same student and course.
    /// </summary>
    public static Task SaveAsync(Guid userId, string courseId, StudentCourseDto course) =>
        File.WriteAllTextAsync(PathFor(userId, courseId), JsonSerializer.Serialize(course));
}

public class AuthUserProfile
{
    public Guid UserId { get; set; }
    public string? FullName { get; set; }
}

// The profile the sign-in service leaves behind; null means nobody is signed in on this device.
public static class AuthUserCache
{
    private static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "auth_user.json");

    /// <summary>
    /// WatermarkResolver reads FullName from here when no watermark text is set.
    /// </summary>
    public static async Task<AuthUserProfile?> LoadAsync() =>
        File.Exists(FilePath)
            ? JsonSerializer.Deserialize<AuthUserProfile>(await File.ReadAllTextAsync(FilePath))
            : null;

    /// <summary>
    /// Replaces the whole profile file.
    /// </summary>
    public static Task SaveAsync(AuthUserProfile profile) =>
        File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(profile));
}
