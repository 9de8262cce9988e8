using System.Net.Http.Json;
using System.Text.Json;

namespace WelriNix.Maui.Student.Services.Api;

// The one HttpClient every API service shares. The base URL is a setting (env STUDENT_API_URL), and
// every request names this device, because seats, leases and download locks are bound to it.
internal static class ApiClient
{
    private const string DefaultBaseUrl = "https://api.harborlane.example/";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static Uri BaseUri =>
        new(Environment.GetEnvironmentVariable("STUDENT_API_URL") is { Length: > 0 } url
            ? url.TrimEnd('/') + "/"
            : DefaultBaseUrl);

    public static async Task<(bool, string?, T?)> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        var (status, message, value) = await SendForStatusAsync<T>(method, path, body);
        return (status is >= 200 and < 300, message, value);
    }

    // Status 0 means the server couldn't be reached; other failures carry the server's message.
    public static async Task<(int, string?, T?)> SendForStatusAsync<T>(HttpMethod method, string path, object? body = null)
    {
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(BaseUri, path));
            request.Headers.Add("X-Device-Id", DeviceIdentity.Id);
            if (body != null) request.Content = JsonContent.Create(body);
            using var response = await Http.SendAsync(request);
            var status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
                return (status, await ReadMessageAsync(response), default);
            if (typeof(T) == typeof(byte[]))
                return (status, null, (T)(object)await response.Content.ReadAsByteArrayAsync());
            // A bodyless success (204) has nothing to read.
            if (response.Content.Headers.ContentLength == 0) return (status, null, default);
            return (status, null, await response.Content.ReadFromJsonAsync<T>());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (0, "Couldn't reach the server. Check your connection and try again.", default);
        }
    }

    private static async Task<string?> ReadMessageAsync(HttpResponseMessage response)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<JsonElement>();
            return error.TryGetProperty("message", out var m) ? m.GetString() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

// This install's id, made once and kept in the app's data folder.
public static class DeviceIdentity
{
    public static string Id
    {
        get
        {
            var path = Path.Combine(FileSystem.AppDataDirectory, "device_id");
            if (File.Exists(path)) return File.ReadAllText(path).Trim();
            var id = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, id);
            return id;
        }
    }
}

// The signed-in student, set by the main page from the cached sign-in profile.
public static class ActiveUserTracker
{
    public static Guid? CurrentUserId { get; set; }
}

public static class WatermarkResolver
{
    // Null when the watermark is off; the student's own text when set, else their name.
    public static async Task<string?> ResolveAsync(bool enabled, string? text)
    {
        if (!enabled) return null;
        if (!string.IsNullOrWhiteSpace(text)) return text;
        var user = await Offline.AuthUserCache.LoadAsync();
        return string.IsNullOrWhiteSpace(user?.FullName) ? null : user.FullName.Trim();
    }
}
