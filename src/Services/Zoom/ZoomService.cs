// ZoomService is a plain stand-in for the native Zoom Meeting SDK (a device-side engine that can't be
// had here): init checks the credentials, and a join shows a meeting page whose Leave button ends it.
namespace WelriNix.Maui.Student.Services.Zoom;

/// <summary>
/// Outcomes of both init and join; each maps to one user-facing message in DescribeFor.
/// </summary>
public enum ZoomJoinOutcome
{
    Joined,
    MissingCredentials,
    MissingMeetingNumber,
    NotInitialized,
    Failed,
}

public class ZoomResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    public ZoomJoinOutcome Outcome { get; init; }

    /// <summary>
    /// Failed and any value not listed fall to the generic retry message.
    /// </summary>
    public static string DescribeFor(ZoomJoinOutcome outcome) => outcome switch
    {
        ZoomJoinOutcome.Joined => "Joined the live session.",
        ZoomJoinOutcome.MissingCredentials => "This live session can't be joined in the app right now: its meeting credentials are missing.",
        ZoomJoinOutcome.MissingMeetingNumber => "This live session has no meeting number to join.",
        ZoomJoinOutcome.NotInitialized => "The meeting service isn't ready. Please try again.",
        _ => "Couldn't join the live session. Please try again.",
    };

    /// <summary>
    /// Success is true only for Joined, which is why a successful InitAsync also reports Joined.
    /// </summary>
    public static ZoomResult For(ZoomJoinOutcome outcome) =>
        new() { Success = outcome == ZoomJoinOutcome.Joined, Outcome = outcome, Message = DescribeFor(outcome) };
}

public interface IZoomService
{
    event Action? MeetingEnded;
    Task<ZoomResult> InitAsync(string sdkKey, string sdkSecret);
    Task<ZoomResult> JoinMeetingAsync(string meetingNumber, string password, string displayName, string joinUrl, bool allowCasting);
}

/// <summary>
/// Nothing is awaited; a whitespace-only key or token counts as missing, e.g. ("k", " ") gives
/// null.
/// </summary>
public static class ZoomCredentials
{
    // Both halves are needed to start the SDK; null when either is missing.
    public static Task<(string, string)?> ResolveAsync(string? sdkKey, string? sdkJwt) =>
        Task.FromResult<(string, string)?>(string.IsNullOrWhiteSpace(sdkKey) || string.IsNullOrWhiteSpace(sdkJwt)
            ? null
            : (sdkKey, sdkJwt));
}

public class ZoomService : IZoomService
{
    /// <summary>
    /// Each InitAsync call overwrites this, so a later call with a blank value turns joining off
    /// again.
    /// </summary>
    private bool _initialized;

    public event Action? MeetingEnded;

    public Task<ZoomResult> InitAsync(string sdkKey, string sdkSecret)
    {
        _initialized = !string.IsNullOrWhiteSpace(sdkKey) && !string.IsNullOrWhiteSpace(sdkSecret);
        return Task.FromResult(ZoomResult.For(_initialized ? ZoomJoinOutcome.Joined : ZoomJoinOutcome.MissingCredentials));
    }

    public async Task<ZoomResult> JoinMeetingAsync(string meetingNumber, string password, string displayName, string joinUrl, bool allowCasting)
    {
        // Init is checked before the meeting number, so an uninitialized call with a blank number
        // reports NotInitialized.
        if (!_initialized) return ZoomResult.For(ZoomJoinOutcome.NotInitialized);
        if (string.IsNullOrWhiteSpace(meetingNumber)) return ZoomResult.For(ZoomJoinOutcome.MissingMeetingNumber);
        // The meeting page goes on the first window's navigation; with no window or page the join
        // reports Failed.
        var navigation = Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;
        if (navigation is null) return ZoomResult.For(ZoomJoinOutcome.Failed);

        var leave = new Button { Text = "Leave" };
        var meeting = new ContentPage
        {
            Title = "Live meeting",
            Content = new VerticalStackLayout
            {
                Padding = 24,
                Spacing = 12,
                Children =
                {
                    new Label { Text = $"Meeting {meetingNumber}" },
                    new Label { Text = $"Joined as {displayName}" },
                    new Label { Text = allowCasting ? "Casting allowed" : "Casting blocked" },
                    leave,
                },
            },
        };
        // The modal is popped before MeetingEnded fires, so handlers run with the meeting page
        // already gone; each join builds its own page and handler.
        leave.Clicked += async (_, _) =>
        {
            await navigation.PopModalAsync();
            MeetingEnded?.Invoke();
        };
        // Joined is reported only after the push completes.
        await navigation.PushModalAsync(meeting);
        return ZoomResult.For(ZoomJoinOutcome.Joined);
    }
}
