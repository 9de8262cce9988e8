/*
 * Counts watched seconds with a one-second timer that compares the media position between ticks.
 * Each tick adds to a session total, used for the limits, and to an unflushed total, sent to
 * analytics. Each counted tick checks, in order, for a second screen, the course allowance and
 * then the lesson allowance, and the first hit stops playback and flushes. A flush sends any
 * unflushed seconds and then calls onWatchTimeChanged, even when nothing was sent.
 */
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Maui.Views;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Vision;

namespace WelriNix.Maui.Student.Pages.Sections;

// Plays one video or audio, counts the seconds actually watched, and stops once a Limited course or
// lesson allowance is used up. Watched seconds are sent to analytics when the player is flushed.
public class VideoPlayerView : ContentView
{
    private readonly ContentPlaybackDto _playback;
    private readonly string _courseId;
    private readonly Guid _accessId;
    private readonly bool _limited;
    private readonly double _watchedHours;
    private readonly double? _allowedHours;
    private readonly double? _allowedContentSeconds;
    private readonly double _priorWatchedSeconds;
    private readonly bool _allowCasting;
    private readonly Action _onWatchTimeChanged;
    private readonly AnalyticsApiService _analyticsApi = new();
    private readonly MediaElement _media;
    private readonly Label _statusLabel = new() { IsVisible = false, Padding = 8 };
    private readonly IDispatcherTimer _watchTimer;
    private double _lastPosition;
    private double _sessionSeconds;
    private double _unflushedSeconds;
    private bool _isFullscreen;

    public Action<bool>? OnToggleFullscreen { get; set; }

    public VideoPlayerView(ContentPlaybackDto playback, Action onClose, string courseId, Guid accessId,
        string? watchtimeType, double watchedHours, double? allowedHours, double? watchTimeFactor, bool allowCasting,
        double? durationSeconds, double? priorWatchedSeconds, Action onWatchTimeChanged)
    {
        _playback = playback;
        _courseId = courseId;
        _accessId = accessId;
        _limited = string.Equals(watchtimeType, "Limited", StringComparison.OrdinalIgnoreCase);
        _watchedHours = watchedHours;
        _allowedHours = allowedHours;
        // For example, a 600-second lesson with factor 1.5 allows 900 seconds. If either value is
        // missing or not positive, there is no per-lesson limit.
        _allowedContentSeconds = durationSeconds is > 0 && watchTimeFactor is > 0 ? durationSeconds * watchTimeFactor : null;
        _priorWatchedSeconds = priorWatchedSeconds ?? 0;
        _allowCasting = allowCasting;
        _onWatchTimeChanged = onWatchTimeChanged;

        _media = new MediaElement { ShouldAutoPlay = true, Source = playback.StreamUrl, HeightRequest = 240 };
        // Starting from the start position keeps the jump to it from being counted as watched.
        _lastPosition = playback.StartPosition ?? 0;
        if (playback.StartPosition is > 0) _ = _media.SeekTo(TimeSpan.FromSeconds(playback.StartPosition.Value));

        var close = new Button { Text = "Close" };
        close.Clicked += (_, _) => onClose();
        var fullscreen = new Button { Text = "Fullscreen" };
        fullscreen.Clicked += (_, _) =>
        {
            _isFullscreen = !_isFullscreen;
            fullscreen.Text = _isFullscreen ? "Exit fullscreen" : "Fullscreen";
            OnToggleFullscreen?.Invoke(_isFullscreen);
        };

        var stage = new Grid { Children = { _media } };
        if (playback.WatermarkEnabled && !string.IsNullOrWhiteSpace(playback.WatermarkText))
            stage.Children.Add(new Label
            {
                Text = playback.WatermarkText,
                Opacity = 0.45,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true,
            });

        Content = new VerticalStackLayout
        {
            Children =
            {
                new Label { Text = playback.Title, FontAttributes = FontAttributes.Bold, Padding = 8 },
                stage,
                _statusLabel,
                new HorizontalStackLayout { Spacing = 12, Padding = 8, Children = { close, fullscreen } },
            },
        };

        _watchTimer = Dispatcher.CreateTimer();
        _watchTimer.Interval = TimeSpan.FromSeconds(1);
        _watchTimer.Tick += (_, _) => CountWatchedTime();
        _watchTimer.Start();
    }

    private void CountWatchedTime()
    {
        // Ticks while paused or buffering neither count time nor move _lastPosition.
        if (_media.CurrentState != MediaElementState.Playing) return;
        var position = _media.Position.TotalSeconds;
        var step = position - _lastPosition;
        _lastPosition = position;
        // Seeking moves the position without anything being watched.
        if (step <= 0 || step > 5) return;
        _sessionSeconds += step;
        _unflushedSeconds += step;

        if (!_allowCasting && SecondScreenDetection.IsSecondScreenActive())
            StopWith("Playback stopped: a second screen was connected, and this course doesn't allow casting.");
        else if (_limited && _allowedHours is { } allowed && _watchedHours + _sessionSeconds / 3600.0 >= allowed)
            StopWith("You've used all the watch time for this course.");
        else if (_limited && _allowedContentSeconds is { } allowedHere && _priorWatchedSeconds + _sessionSeconds >= allowedHere)
            StopWith("You've reached the allowed watch time for this content.");
    }

    private void StopWith(string message)
    {
        StopPlayback();
        _statusLabel.Text = message;
        _statusLabel.IsVisible = true;
        _ = FlushAnalyticsAsync();
    }

    public void StopPlayback()
    {
        _watchTimer.Stop();
        _media.Stop();
    }

    // The page is going away: send what's left without waiting for it.
    public void FlushAnalyticsOnTeardown() => _ = FlushAnalyticsAsync();

    public async Task FlushAnalyticsAsync()
    {
        // The total is zeroed before the await, so seconds counted during the send build up
        // separately. On failure the sent amount is added back to them.
        var seconds = _unflushedSeconds;
        if (seconds > 0)
        {
            _unflushedSeconds = 0;
            var (success, _) = await _analyticsApi.RecordWatchedSecondsAsync(_accessId, _courseId, _playback.CourseContentId, seconds);
            // Kept for the next flush when it couldn't be sent.
            if (!success) _unflushedSeconds += seconds;
        }
        // Runs whether or not anything was sent, so the owner re-reads the limits after every
        // flush.
        _onWatchTimeChanged();
    }
}
