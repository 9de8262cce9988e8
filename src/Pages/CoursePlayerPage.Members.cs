/*
 * Holds the course player's state: the course limits copied from the course row, the lesson list,
 * the right-hand views, the device lease and the fullscreen layout. OnAppearing loads the course
 * only on the first appearance. OnDisappearing stops the player, checks the lease back in and
 * stops proctoring. The content list is rebuilt from _allSectionsForFilter using the type filter
 * and search text, and each build records a Downloaded mark per content id. The gate helpers
 * compare the limits with the local watched-time and open-count caches, taking the larger watched
 * figure.
 */
using WelriNix.Maui.Student.Pages.Sections;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;
using WelriNix.Maui.Student.Services.Vision;

namespace WelriNix.Maui.Student.Pages;

// The page's state, its start and teardown, and the helpers the two halves of the page call.
public partial class CoursePlayerPage
{
    /// <summary>
    /// The interval for the heartbeat that StartLeaseHeartbeat sends for the active lease while
    /// content plays.
    /// </summary>
    private static readonly TimeSpan LeaseHeartbeatInterval = TimeSpan.FromSeconds(30);

    private readonly string _courseId;
    /// <summary>
    /// Passed to each VideoPlayerView, which sends it with the watched seconds it records.
    /// </summary>
    private readonly Guid _accessId;

    // Limits from the course row; RefreshWatchTimeLimitsAsync refreshes them mid-session.
    private bool _courseEnableProctoring;
    private string? _watchtimeType;
    /// <summary>
    /// Hours watched as the server counts them; WatchedHours compares this with the local total.
    /// </summary>
    private double? _watchTime;
    private double? _totalAllowedDurationHours;
    private string? _totalAllowedDurationFormatted;
    private string? _downloadLockDeviceId;
    private string? _downloadLockDeviceName;
    private string? _downloadLockStatus;
    private double? _watchTimeFactor;
    private bool _allowCasting;
    private string? _deviceLockingType;
    private string? _opensType;
    private int? _opens;
    private int? _accessCount;
    private bool _watermarkEnabled;
    private string? _watermarkText;
    // Seconds this device knows were watched across the course, from the local caches.
    private double _localCourseWatchedSeconds;

    /// <summary>
    /// Set before the first load is awaited, so an appearance during that load doesn't start a
    /// second one.
    /// </summary>
    private bool _hasLoaded;
    private bool _isOpeningContent;
    private bool _isVideoFullscreen;
    private bool _fullscreenDrawerOpen;
    /// <summary>
    /// The lesson a gate refused, and its row. The popups name this lesson and highlight this row.
    /// </summary>
    private StudentCourseContentDto? _pendingBlockedContent;
    private Border? _pendingBlockedRow;
    private Border? _selectedRow;
    /// <summary>
    /// Non-null only between StartLeaseHeartbeat and StopLeaseHeartbeatAndCheckin. Clearing it
    /// makes the checkin happen once.
    /// </summary>
    private Guid? _activeLeaseId;
    private IDispatcherTimer? _leaseHeartbeatTimer;
    private List<InteractionDto>? _pastInteractions;

    /// <summary>
    /// The full, unfiltered sections. Each render filters a copy of their contents, so widening the
    /// filter again needs no reload.
    /// </summary>
    private List<StudentCourseSectionDto> _allSectionsForFilter = new();
    private bool _showOfflineBannerForFilter;
    private readonly List<string> _availableFilterKeys = new();
    /// <summary>
    /// Either "all" or a key compared with NormalizeTypeKey of each lesson's content type.
    /// </summary>
    private string _activeTypeFilter = "all";
    private string _searchText = string.Empty;
    /// <summary>
    /// Keyed by content id and cleared on each render, so it only holds labels that are on screen
    /// now. A duplicate id keeps its last row's label.
    /// </summary>
    private readonly Dictionary<int, Label> _downloadedMarks = new();

    /// <summary>
    /// SetVideoFullscreen re-applies the layout with this width when the mode changes.
    /// </summary>
    private double _lastWidth;
    private bool _isNarrowLayout;
    private bool _sidebarCollapsed;
    private ProctoringMonitor? _proctoringMonitor;

    /// <summary>
    /// The page builds its own service instances with new rather than taking them from the app's
    /// services.
    /// </summary>
    private readonly StudentCourseApiService _api = new();
    private readonly AnalyticsApiService _analyticsApi = new();
    private readonly DeviceLeaseService _leaseService = new();
    private readonly DrmApiService _drmApi = new();
    private readonly ProctoringApiService _proctoringApi = new();
    private readonly OfflineDownloadManager _offlineManager = new();

    public CoursePlayerPage(MyCourseDto course)
    {
        // The limits are copied into fields so later refreshes can replace them without changing
        // the course object.
        InitializeComponent();
        Title = course.Title ?? "Course";
        _courseId = course.CourseId;
        _accessId = course.AccessId;
        _courseEnableProctoring = course.EnableProctoring;
        _watchtimeType = course.WatchtimeType;
        _watchTime = course.WatchTime;
        _totalAllowedDurationHours = course.TotalAllowedDurationHours;
        _totalAllowedDurationFormatted = course.TotalAllowedDurationFormatted;
        _downloadLockDeviceId = course.DownloadLockDeviceId;
        _downloadLockDeviceName = course.DownloadLockDeviceName;
        _downloadLockStatus = course.DownloadLockStatus;
        _watchTimeFactor = course.WatchTimeFactor;
        _allowCasting = course.AllowCasting;
        _deviceLockingType = course.DeviceLockingType;
        _opensType = course.OpensType;
        _opens = course.Opens;
        _accessCount = course.AccessCount;
        _watermarkEnabled = course.WatermarkEnabled;
        _watermarkText = course.WatermarkText;
    }

    /// <summary>
    /// The first appearance sizes the layout to the current width and then awaits LoadAsync.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_hasLoaded)
        {
            // Back from an exam, live or meeting page: the "Opening…" status it left gives way.
            if (RightLoadingView.IsVisible) ShowThumbnail();
            return;
        }
        _hasLoaded = true;
        ApplyResponsiveLayout(Width);
        await LoadAsync();
    }

    /// <summary>
    /// Leaving the page stops the player and releases the lease, so neither keeps running while
    /// another page is open.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        StopAndClearActivePlayer();
        StopLeaseHeartbeatAndCheckin();
        _proctoringMonitor?.Stop();
    }

    /// <summary>
    /// Only "Limited", in any letter case, counts as limited. Null or any other value means
    /// unlimited.
    /// </summary>
    private static bool IsLimited(string? type) => string.Equals(type, "Limited", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The cast fails if the key is missing or isn't a Color. This works only once the app's merged
    /// resources are loaded.
    /// </summary>
    private static Color ThemeColor(string key) => (Color)Application.Current!.Resources[key];

    // -------- Content list ---------- //

    private void RenderFilteredContentList()
    {
        // The marks are cleared with the rows, so MarkRowDownloaded can't update a label that is
        // no longer shown.
        ContentListHost.Children.Clear();
        _downloadedMarks.Clear();
        if (_showOfflineBannerForFilter)
            ContentListHost.Children.Add(new Label
            {
                Text = "You're offline. This is the copy of the course saved on this device.",
                BackgroundColor = ThemeColor("RioGold"),
            });

        // With no signed-in user, the saved-copy lookups use Guid.Empty.
        var userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
        var anyShown = false;
        foreach (var section in _allSectionsForFilter)
        {
            // For example, filter "video" with search "intro" keeps video lessons whose title
            // contains "Intro" in any case. An empty search passes every title. A section with no
            // matches is skipped along with its heading and counts.
            var matches = (section.Contents ?? new List<StudentCourseContentDto>())
                .Where(c => _activeTypeFilter == "all" || NormalizeTypeKey(c.ContentType) == _activeTypeFilter)
                .Where(c => _searchText.Length == 0
                            || (c.Title ?? string.Empty).Contains(_searchText, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matches.Count == 0) continue;
            anyShown = true;

            ContentListHost.Children.Add(new Label { Text = section.Title, FontAttributes = FontAttributes.Bold });
            ContentListHost.Children.Add(new Label { Text = BuildSectionCountSummary(section), TextColor = ThemeColor("RioGray500") });
            foreach (var content in matches)
                ContentListHost.Children.Add(BuildContentRow(content, userId));
        }

        // The offline banner doesn't count as shown, so it can appear above this message.
        if (!anyShown)
            ContentListHost.Children.Add(new Label { Text = "No lessons match your filter or search." });
    }

    private Border BuildContentRow(StudentCourseContentDto content, Guid userId)
    {
        // The mark starts visible when a saved copy already exists. Otherwise MarkRowDownloaded
        // can reveal it later.
        var downloadedMark = new Label
        {
            Text = "Downloaded",
            IsVisible = _offlineManager.FindSavedCopy(userId, _courseId, content.Id) != null,
        };
        _downloadedMarks[content.Id] = downloadedMark;

        var row = new Border
        {
            Padding = 10,
            Stroke = ThemeColor("RioBorder"),
            BackgroundColor = ThemeColor("RioWhite"),
            Content = new VerticalStackLayout
            {
                Children =
                {
                    new Label { Text = ContentTypeDisplay(content.ContentType), TextColor = ThemeColor("RioGray500") },
                    new Label { Text = content.Title },
                    downloadedMark,
                },
            },
        };
        var tap = new TapGestureRecognizer();
        // The handler captures this row so the tap can highlight it and hand it to the gates.
        tap.Tapped += async (_, _) => await OnContentTappedAsync(content, row);
        row.GestureRecognizers.Add(tap);
        return row;
    }

    private void SetSelectedRow(Border row)
    {
        // Only one row stays highlighted: the previous one goes back to RioWhite first.
        if (_selectedRow != null) _selectedRow.BackgroundColor = ThemeColor("RioWhite");
        row.BackgroundColor = ThemeColor("RioSelected");
        _selectedRow = row;
    }

    private void MarkRowDownloaded(int courseContentId)
    {
        // Does nothing when the lesson's row isn't rendered, for example when the filter hides it.
        if (_downloadedMarks.TryGetValue(courseContentId, out var mark)) mark.IsVisible = true;
    }

    private void PopulateCourseInfo(StudentCourseDto course)
    {
        OverviewPanel.Children.Clear();
        OverviewPanel.Children.Add(new Label
        {
            Text = string.IsNullOrWhiteSpace(course.Description) ? "No overview for this course yet." : course.Description,
        });

        // For example, a Limited course with no formatted total, 10 hours allowed and factor 1.5
        // reads "Watch time: 10 h in all, each lesson up to 1.5× its length". A factor of zero or
        // null leaves off the per-lesson part.
        var details = new List<string>
        {
            IsLimited(_watchtimeType)
                ? $"Watch time: {_totalAllowedDurationFormatted ?? $"{_totalAllowedDurationHours} h"} in all"
                  + (_watchTimeFactor is > 0 ? $", each lesson up to {_watchTimeFactor}× its length" : string.Empty)
                : "Watch time: unlimited",
            IsLimited(_opensType) ? $"Opens: {_opens} per lesson ({_accessCount ?? 0} used so far)" : "Opens: unlimited",
            $"Devices: {_deviceLockingType ?? "not locked"}",
            $"Proctoring: {(_courseEnableProctoring ? "on" : "off")}",
            $"Casting to another screen: {(_allowCasting ? "allowed" : "not allowed")}",
            $"Watermark: {(_watermarkEnabled ? "on" : "off")}",
        };
        // The download lock is listed only when its status is "Locked". The device id stands in
        // when there is no device name.
        if (string.Equals(_downloadLockStatus, "Locked", StringComparison.OrdinalIgnoreCase))
            details.Add($"Downloads locked to {_downloadLockDeviceName ?? _downloadLockDeviceId}");

        DetailsPanel.Children.Clear();
        foreach (var line in details)
            DetailsPanel.Children.Add(new Label { Text = line });
        SetThumbnailTab(overview: true);
    }

    // -------- Right-hand views ---------- //

    private void ShowRightView(View view)
    {
        // Exactly one of these seven views stays visible. A view not in the list would hide all of
        // them.
        foreach (var v in new View[] { ThumbnailView, RightLoadingView, RightErrorView, DeviceBlockedScrollView, PlayerHost, PdfViewerHost, ExamHost })
            v.IsVisible = v == view;
    }

    private void ShowRightStatus(string text)
    {
        RightStatusLabel.Text = text;
        ShowRightView(RightLoadingView);
    }

    private void ShowRightError(string text)
    {
        RightErrorLabel.Text = text;
        ShowRightView(RightErrorView);
    }

    // The player's close callback too: the player stops, and what it watched is sent before the
    // limits are read again.
    private void ShowThumbnail()
    {
        // Only a VideoPlayerView is stopped and flushed. The host is emptied first, and the flush
        // and limit refresh run without being awaited.
        if (PlayerHost.Content is VideoPlayerView player)
        {
            player.StopPlayback();
            PlayerHost.Content = null;
            _ = FlushAnalyticsThenRefreshLimitsAsync(player);
        }
        // Leaving fullscreen brings back the bar and the normal layout before the thumbnail shows.
        if (_isVideoFullscreen) SetVideoFullscreen(false);
        ShowRightView(ThumbnailView);
    }

    private void ShowDeviceBlockedError(LeaseStatusDto status)
    {
        // For example, 3 bound devices with a maximum of 3 reads "3 of 3". A maximum of 0 shows
        // only the bound count.
        var seats = status.MaxDevices > 0 ? $"{status.BoundDeviceCount} of {status.MaxDevices}" : $"{status.BoundDeviceCount}";
        DeviceBlockedLabel.Text = $"This course is already in use on other devices ({seats} devices in use)."
            + (status.ActiveLease?.DeviceName is { Length: > 0 } where ? $" It is playing now on {where}." : string.Empty)
            + " Stop it there, or ask support to reset your devices.";
        ShowRightView(DeviceBlockedScrollView);
    }

    private async Task HandleContentLoadFailureAsync(string message)
    {
        ShowRightError(message);
        // A refusal often means a limit changed on the server (a lock taken elsewhere, a seat
        // used up), so the gates read the new limits on the next tap.
        await RefreshWatchTimeLimitsAsync();
    }

    private Task HandleVodLeaseErrorAsync(VodLeaseResult result) =>
        HandleContentLoadFailureAsync(result.Message ?? "Couldn't start this video. Please try again.");

    // -------- Gates ---------- //

    private async Task RefreshLocalCourseWatchedAsync()
    {
        var userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
        double total = 0;
        // Sums the cache over every lesson in every section, not only the filtered ones, awaiting
        // each lookup in turn.
        foreach (var content in _allSectionsForFilter.SelectMany(s => s.Contents ?? new List<StudentCourseContentDto>()))
            total += await ContentWatchedSecondsCache.GetAsync(userId, content.Id);
        _localCourseWatchedSeconds = total;

        // For example, 9000 local seconds with no larger server figure is 2.5 hours, which shows
        // as "Watched 2h 30m", plus " of 10h" when 10 hours are allowed.
        var watched = TimeSpan.FromHours(WatchedHours());
        WatchClockLabel.Text = $"Watched {(int)watched.TotalHours}h {watched.Minutes:00}m"
            + (AllowedDurationHours() is { } allowed ? $" of {allowed:0.#}h" : string.Empty);
    }

    private bool IsCourseWatchTimeOver() =>
        IsLimited(_watchtimeType) && AllowedDurationHours() is { } allowed && WatchedHours() >= allowed;

    // The server's count can lag behind this device's, so the larger one counts.
    private double WatchedHours() => Math.Max(_watchTime ?? 0, _localCourseWatchedSeconds / 3600.0);

    /// <summary>
    /// Null whenever the course isn't Limited, even if the row carries a number of hours.
    /// </summary>
    private double? AllowedDurationHours() => IsLimited(_watchtimeType) ? _totalAllowedDurationHours : null;

    /// <summary>
    /// The cache is read only for a Limited opens type with a count set. For example, 3 allowed
    /// opens and 3 recorded opens blocks the lesson.
    /// </summary>
    private async Task<bool> IsContentOpensOverAsync(int courseContentId) =>
        IsLimited(_opensType) && _opens is { } allowed
        && await ContentOpenCountCache.GetAsync(ActiveUserTracker.CurrentUserId ?? Guid.Empty, courseContentId) >= allowed;

    private Task<(bool, string?)> IsCourseLockedByOtherDeviceAsync()
    {
        // Locked elsewhere only when the status is "Locked", a lock device id is present, and it
        // differs from this device's id.
        var lockedElsewhere = string.Equals(_downloadLockStatus, "Locked", StringComparison.OrdinalIgnoreCase)
                              && !string.IsNullOrEmpty(_downloadLockDeviceId)
                              && _downloadLockDeviceId != DeviceIdentity.Id;
        return Task.FromResult<(bool, string?)>(lockedElsewhere
            ? (true, $"This course is downloaded on {_downloadLockDeviceName ?? "another device"}. Delete the download there to use it here.")
            : (false, null));
    }

    private Task ShowCourseWatchTimeOverPopupAsync() =>
        ShowLimitPopupAsync("Watch time used up",
            $"You've used all {_totalAllowedDurationFormatted ?? $"{_totalAllowedDurationHours} h"} of watch time for this course, so \"{PendingTitle}\" can't be opened.");

    private Task ShowContentOpensOverPopupAsync() =>
        ShowLimitPopupAsync("Opens used up",
            $"\"{PendingTitle}\" can be opened {_opens} times, and all of them are used.");

    private Task ShowCourseDownloadLockedPopupAsync(string? reason) =>
        ShowLimitPopupAsync("Course locked to another device", $"\"{PendingTitle}\" can't be opened here. {reason}");

    private string PendingTitle => _pendingBlockedContent?.Title ?? "This lesson";

    private async Task ShowLimitPopupAsync(string title, string message)
    {
        // The blocked row is highlighted so it's clear which lesson the popup is about.
        if (_pendingBlockedRow != null) SetSelectedRow(_pendingBlockedRow);
        await DisplayAlertAsync(title, message, "OK");
    }

    private Task<bool> ShowProctoringVerificationAsync(string photoUrl)
    {
        // The task completes on the first click. TrySetResult ignores any later click on either
        // button.
        var decision = new TaskCompletionSource<bool>();
        var start = new Button { Text = "Start" };
        var cancel = new Button { Text = "Cancel" };
        start.Clicked += (_, _) => decision.TrySetResult(true);
        cancel.Clicked += (_, _) => decision.TrySetResult(false);
        ExamHost.Content = new VerticalStackLayout
        {
            Padding = 16,
            Spacing = 12,
            Children =
            {
                new Label { Text = "This content is proctored. Check that the photo on file is you, then start." },
                new Image { Source = ImageSource.FromUri(new Uri(photoUrl)), HeightRequest = 160 },
                new HorizontalStackLayout { Spacing = 12, Children = { start, cancel } },
            },
        };
        ShowMediaHost(ExamHost);
        return decision.Task;
    }

    private void StartProctoringMonitor(int courseContentId)
    {
        // Any earlier monitor is stopped before it is replaced, so only one runs at a time.
        _proctoringMonitor?.Stop();
        _proctoringMonitor = new ProctoringMonitor(courseContentId, _proctoringApi);
        _proctoringMonitor.Start();
    }

    // -------- Device lease ---------- //

    private void StartLeaseHeartbeat(Guid leaseId)
    {
        // Any earlier timer is stopped first. Each tick reads _activeLeaseId, so a tick after the
        // lease is cleared sends nothing.
        _leaseHeartbeatTimer?.Stop();
        _activeLeaseId = leaseId;
        _leaseHeartbeatTimer = Dispatcher.CreateTimer();
        _leaseHeartbeatTimer.Interval = LeaseHeartbeatInterval;
        _leaseHeartbeatTimer.Tick += async (_, _) =>
        {
            if (_activeLeaseId is { } id) await _leaseService.HeartbeatAsync(id);
        };
        _leaseHeartbeatTimer.Start();
    }

    private void StopLeaseHeartbeatAndCheckin()
    {
        _leaseHeartbeatTimer?.Stop();
        _leaseHeartbeatTimer = null;
        // Clearing the id before the checkin makes a second call a no-op. The checkin isn't
        // awaited.
        if (_activeLeaseId is not { } leaseId) return;
        _activeLeaseId = null;
        _ = _leaseService.CheckinAsync(leaseId);
    }

    // -------- Offline copies ---------- //

    private async Task<bool> TryPlayFromOfflineDownloadAsync(StudentCourseContentDto content, Border row)
    {
        var path = _offlineManager.FindSavedCopy(ActiveUserTracker.CurrentUserId ?? Guid.Empty, _courseId, content.Id);
        // Returns false with no saved copy, leaving the caller to take another path.
        if (path is null) return false;

        SetSelectedRow(row);
        // A PDF is recognised by its extension alone and is shown in a WebView through its file
        // URI.
        if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            ShowMediaHost(PdfViewerHost);
            PdfViewerHost.Content = new WebView { Source = new UrlWebViewSource { Url = new Uri(path).AbsoluteUri } };
            return true;
        }

        // The overlay is enabled only when the resolved text isn't blank.
        var watermark = await WatermarkResolver.ResolveAsync(_watermarkEnabled, _watermarkText);
        var playback = new ContentPlaybackDto
        {
            MediaType = ContentTypeDisplay(content.ContentType),
            CourseContentId = content.Id,
            Title = content.Title,
            StreamUrl = new Uri(path).AbsoluteUri,
            WatermarkEnabled = !string.IsNullOrWhiteSpace(watermark),
            WatermarkText = watermark,
        };
        ShowMediaHost(PlayerHost);
        StopAndClearActivePlayer();
        // durationSeconds is passed as null, so VideoPlayerView applies no per-lesson allowance to
        // offline plays. The course total still applies.
        var player = new VideoPlayerView(playback, ShowThumbnail, _courseId, _accessId, _watchtimeType,
            WatchedHours(), AllowedDurationHours(), _watchTimeFactor, _allowCasting, null,
            GetPriorWatchedSecondsForContent(content.Id), () => _ = RefreshWatchTimeLimitsAsync());
        player.OnToggleFullscreen = SetVideoFullscreen;
        PlayerHost.Content = player;
        return true;
    }

    // -------- Progress ---------- //

    private async Task UpdateCourseProgressAsync(List<StudentCourseSectionDto> sections)
    {
        // Only videos and audio count watch time; a course without them has no clock to show.
        var tracked = sections.SelectMany(s => s.Contents ?? new List<StudentCourseContentDto>())
            .Any(c => NormalizeTypeKey(c.ContentType) is "video" or "audio");
        // Both labels share one visibility, so a course without video or audio shows neither.
        CourseProgressLabel.IsVisible = WatchClockLabel.IsVisible = tracked;
        if (!tracked) return;
        await RefreshLocalCourseWatchedAsync();
        await RefreshCourseProgressAsync();
    }

    private async Task RefreshCourseProgressAsync()
    {
        var (success, _, progress) = await _api.GetCourseProgressAsync(_courseId);
        // On failure the label keeps its previous text.
        if (success && progress != null)
            CourseProgressLabel.Text = $"Progress {progress.ProgressPercent:0.#}%";
    }

    // -------- Fullscreen ---------- //

    private void SetVideoFullscreen(bool fullscreen)
    {
        _isVideoFullscreen = fullscreen;
        // The drawer starts closed on every switch into or out of fullscreen.
        _fullscreenDrawerOpen = false;
        // In fullscreen the contents open as a drawer from their own button, not the bar's toggle.
        NavigationPage.SetHasNavigationBar(this, !fullscreen);
        TopBar.IsVisible = !fullscreen;
        ApplyResponsiveLayout(_lastWidth);
    }

    private void SetFullscreenDrawer(bool open)
    {
        _fullscreenDrawerOpen = open;
        if (_isVideoFullscreen) ApplyFullscreenLayout();
    }

    // The video takes the whole body; the contents become a drawer over it, the full width on a
    // phone and a side panel on wider screens.
    private void ApplyFullscreenLayout()
    {
        // Both panes share cell 0,0, so the sidebar lies over the video. End alignment pins it to
        // the right, and -1 clears the fixed size requests.
        BodyGrid.ColumnDefinitions.Clear();
        BodyGrid.RowDefinitions.Clear();
        Grid.SetRow(MainPane, 0); Grid.SetColumn(MainPane, 0);
        Grid.SetRow(SidebarPane, 0); Grid.SetColumn(SidebarPane, 0);
        MainPane.HeightRequest = -1;
        SidebarPane.HorizontalOptions = LayoutOptions.End;
        SidebarPane.WidthRequest = _isNarrowLayout ? -1 : 360;
        SidebarPane.IsVisible = _fullscreenDrawerOpen;
        SidebarDivider.IsVisible = false;
        FullscreenDrawerScrim.IsVisible = _fullscreenDrawerOpen;
        FullscreenContentsButton.IsVisible = !_fullscreenDrawerOpen;
    }

    private void OnFullscreenDrawerScrimTapped(object? sender, TappedEventArgs e) => SetFullscreenDrawer(false);

    private void OnFullscreenContentsClicked(object? sender, EventArgs e) => SetFullscreenDrawer(true);

    // -------- Links ---------- //

    // The digits after /j/ or /w/ in a Zoom link, e.g. https://zoom.us/j/8123456789?pwd=x.
    private static string? ExtractZoomMeetingNumber(string url)
    {
        var match = System.Text.RegularExpressions.Regex.Match(url, @"/(?:j|w)/(\d+)");
        return match.Success ? match.Groups[1].Value : null;
    }

    private static string? ExtractYouTubeVideoId(string url)
    {
        var match = System.Text.RegularExpressions.Regex.Match(url,
            @"(?:[?&]v=|youtu\.be/|/live/|/embed/)([A-Za-z0-9_-]{6,})");
        return match.Success ? match.Groups[1].Value : null;
    }

    // Drive file links (…/file/d/ID/view, open?id=ID) become their /preview page; others stay.
    private static string ConvertToGoogleDrivePreviewUrl(string url)
    {
        var match = System.Text.RegularExpressions.Regex.Match(url,
            @"drive\.google\.com/(?:file/d/|open\?id=)([A-Za-z0-9_-]+)");
        return match.Success ? $"https://drive.google.com/file/d/{match.Groups[1].Value}/preview" : url;
    }
}
