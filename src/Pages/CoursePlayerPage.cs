/*
 * Opens a tapped course item in two phases. The first phase returns early for a downloaded copy,
 * then runs local and lightweight gates: watch-time, per-content opens, another device's download
 * lock, connectivity, the device seat check for audio and PDF, and proctoring. The second phase
 * loads the playlist entry, checks the per-content watch allowance and screen sharing, then
 * dispatches on content type. PDFs are downloaded and opened locally, video goes through a lease,
 * and audio uses a playback URL. Live sessions try Zoom, then an in-app YouTube page, then the
 * browser; exams and open content have their own paths. The _isOpeningContent flag keeps one open
 * running at a time.
 */
using System.Text.Json;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using WelriNix.Maui.Student.Pages.Exams;
using WelriNix.Maui.Student.Pages.Sections;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;
using WelriNix.Maui.Student.Services.Vision;
using WelriNix.Maui.Student.Services.Zoom;

namespace WelriNix.Maui.Student.Pages;

public partial class CoursePlayerPage : ContentPage
{
    /// <summary>
    /// The first try has no finally, so each of its exits clears _isOpeningContent by hand. The
    /// second try clears the flag in its finally block, so its returns need no reset.
    /// </summary>
    private async Task OnContentTappedAsync(StudentCourseContentDto content, Border row)
    {
        // A second tap while an earlier open is still awaiting is dropped, not queued.
        if (_isOpeningContent) return;
        _isOpeningContent = true;

        // The drawer is closed only when fullscreen video and the open drawer are both active.
        if (_isVideoFullscreen && _fullscreenDrawerOpen)
            SetFullscreenDrawer(false);
        // This runs before either try block, ahead of every gate below.
        await RefreshLocalCourseWatchedAsync();

        try
        {
            // A copy already downloaded to this device plays straight away.
            if (await TryPlayFromOfflineDownloadAsync(content, row))
            {
                // When the offline copy handles the tap, none of the later gates run, including
                // the watch-time, device and proctoring checks.
                _isOpeningContent = false;
                return;
            }

            // Watch-time-over first: checked before any network call so the
            // overage popup is shown straight away. Open-file content is
            // exempt, so it's never blocked here.
            _pendingBlockedContent = content;
            // The tapped content and row are kept on the page before any of the blocking popups
            // below can appear.
            _pendingBlockedRow = row;
            // This compares the content's own type case-insensitively. The dispatch further down
            // uses the playlist item's type first.
            var isOpenContent = string.Equals(content.ContentType, "opencontent", StringComparison.OrdinalIgnoreCase);
            if (!isOpenContent && IsCourseWatchTimeOver())
            {
                await ShowCourseWatchTimeOverPopupAsync();
                _isOpeningContent = false;
                return;
            }
            // The per-content open limit is checked only after the course-wide watch time has
            // passed its own check.
            if (!isOpenContent && await IsContentOpensOverAsync(content.Id))
            {
                await ShowContentOpensOverPopupAsync();
                _isOpeningContent = false;
                return;
            }

            // Block this course outright when a download on another device
            // holds its lock. Open-file content is always exempt.
            if (!isOpenContent)
            {
                // The reason returned with the lock result is handed to the popup unchanged.
                var (locked, reason) = await IsCourseLockedByOtherDeviceAsync();
                if (locked)
                {
                    await ShowCourseDownloadLockedPopupAsync(reason);
                    _isOpeningContent = false;
                    return;
                }
            }

            // Every remaining check needs the backend, so stop here when
            // there's no connection and say what to do about it.
            if (Connectivity.Current.NetworkAccess == NetworkAccess.None)
            {
                ShowRightError("No internet connection. Connect to the internet, or download this content in advance to watch it offline.");
                _isOpeningContent = false;
                return;
            }

            // Device-lock gate for audio and PDFs when no lease is active yet.
            if (string.Equals(content.ContentType, "audio", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(content.ContentType, "pdf", StringComparison.OrdinalIgnoreCase))
            {
                // The seat check runs only when this page holds no lease yet. With a lease active,
                // audio and PDFs skip it.
                if (_activeLeaseId is null)
                {
                    ShowRightStatus("Checking device status…");
                    // When the status call fails, seatReached is false and the gate is passed, so
                    // opening continues.
                    var (seatReached, _, seatStatus) =
                        await _leaseService.GetLeaseStatusAsync(_accessId);
                    if (seatReached && seatStatus is not null)
                    {
                        // A MaxDevices of zero or less is treated as no cap on bound devices.
                        var noCap = seatStatus.MaxDevices <= 0;
                        // A bound device is never blocked here. For example, with MaxDevices 2 and
                        // BoundDeviceCount 2, an unbound device is blocked. With MaxDevices 0, an
                        // unbound device is blocked only while some lease is active.
                        if (!seatStatus.IsCurrentDeviceBound &&
                            ((!noCap && seatStatus.BoundDeviceCount >= seatStatus.MaxDevices)
                             || seatStatus.ActiveLease is not null))
                        {
                            ShowDeviceBlockedError(seatStatus);
                            _isOpeningContent = false;
                            return;
                        }
                        // Release any lease this device still holds.
                        var existingLeaseId = seatStatus.ActiveLease?.Id;
                        // Reaching here with an ActiveLease means this device is bound, because an
                        // unbound device with a lease was blocked above. The lease is checked in
                        // before opening.
                        if (existingLeaseId.HasValue)
                            await _leaseService.CheckinAsync(existingLeaseId.Value);
                    }
                }
            }

            // Proctoring gate: a recognition photo must exist, then the
            // student has to pass the verification before the monitor starts.
            if (content.EnableProctoring)
            {
                ShowRightStatus("Checking proctoring requirements…");
                // A failed identity call is treated the same as a missing photo.
                var (idOk, _, identity) = await _proctoringApi.GetProctoringIdentityAsync();
                if (!idOk || string.IsNullOrWhiteSpace(identity?.PhotoUrl))
                {
                    ShowThumbnail();
                    _isOpeningContent = false;
                    // Before leaving for security settings, the lease heartbeat is stopped and the
                    // lease checked in. The page then pops itself.
                    StopLeaseHeartbeatAndCheckin();
                    AppNavigation.RequestSecuritySettings("This content requires proctoring. Please set up 2FA Authentication before continuing.");
                    await Navigation.PopAsync();
                    return;
                }
                // Identity and PhotoUrl are non-null here, because the check above returns in
                // every other case.
                if (!await ShowProctoringVerificationAsync(identity!.PhotoUrl!))
                {
                    ShowThumbnail();
                    _isOpeningContent = false;
                    return;
                }
                // The monitor starts only after verification succeeds. The exam branch later hands
                // this same monitor to ExamPage.
                StartProctoringMonitor(content.Id);
            }

            // The row is marked selected only after every pre-check has passed. The status line
            // falls back to "content" when the title is blank.
            SetSelectedRow(row);
            ShowRightStatus($"Opening {(string.IsNullOrWhiteSpace(content.Title) ? "content" : content.Title)}…");
        }
        catch (Exception ex)
        {
            // Any exception in the pre-checks is logged, the flag is cleared and a generic error
            // is shown. Nothing in the second phase runs.
            CrashLogger.Log(ex, "CoursePlayerPage.OnContentTappedPreChecks");
            _isOpeningContent = false;
            ShowRightError("Something went wrong opening this content. Please try again.");
            return;
        }

        try
        {
            // Pull the playlist item for this content — it carries the
            // duration, watch percentage and content type used below.
            var (plOk, plErr, plData) = await _api.GetCoursePlaylistAsync(_courseId);
            // From here on, the finally block below clears _isOpeningContent, so these returns
            // need no reset.
            if (!plOk || plData is null)
            {
                ShowRightError(plErr ?? "Couldn't load the playlist.");
                return;
            }
            // All sections are flattened, with a null Items list treated as empty. The first item
            // whose CourseContentId matches the tapped content is used.
            var playlistItem = plData.Sections?
                .SelectMany(s => s.Items ?? new())
                .FirstOrDefault(c => c.CourseContentId == content.Id);
            if (playlistItem is null)
            {
                ShowRightError("Couldn't find this item in the playlist.");
                return;
            }

            // Seconds already watched for this content, fetched from the
            // backend when the course has a limited watch time.
            double? accurateWatchedSecondsForContent = null;
            // This applies only to "Limited" watch time with a positive factor. A null factor
            // fails the pattern, so no backend call is made.
            if (string.Equals(_watchtimeType, "Limited", StringComparison.OrdinalIgnoreCase)
                && _watchTimeFactor is > 0)
            {
                var (watchedOk, _, watchedSec) =
                    await _analyticsApi.GetContentWatchedSecondsAsync(_accessId, content.Id);
                // If the call fails, the value stays null and later steps fall back to locally
                // known seconds.
                if (watchedOk)
                {
                    accurateWatchedSecondsForContent = watchedSec;
                    // Keep the local cache floored at the latest backend value.
                    ContentWatchedSecondsCache.SeedIfHigherAsync(
                        ActiveUserTracker.CurrentUserId ?? Guid.Empty,
                        content.Id, watchedSec.GetValueOrDefault());
                }
            }

            // Block the player when this content has already used up its
            // whole watch allowance.
            if (string.Equals(_watchtimeType, "Limited", StringComparison.OrdinalIgnoreCase)
                && _watchTimeFactor is > 0
                && playlistItem.DurationSeconds is > 0)
            {
                // Worked example: a 600 s item with factor 1.5 allows 900 s. Watched time comes
                // from backend seconds, else local prior seconds, else the watch percentage times
                // the duration; 40% gives 240 s. That is below 900, so playback proceeds. At 900 s
                // or more it is blocked.
                var allowedFactorSec = playlistItem.DurationSeconds.Value * _watchTimeFactor.Value;
                var watchedFactorSec = accurateWatchedSecondsForContent
                    ?? (GetPriorWatchedSecondsForContent(content.Id)
                        ?? ((playlistItem.WatchPercentage ?? 0) / 100.0 * playlistItem.DurationSeconds.Value));
                if (watchedFactorSec >= allowedFactorSec)
                {
                    ShowRightError("You've reached the allowed watch time for this content.");
                    return;
                }
            }

            // Casting policy: refuse to play while a second screen is live
            // and casting isn't allowed for this course.
            if (!_allowCasting && SecondScreenDetection.IsSecondScreenActive())
            {
                // A second screen blocks playback only when the course disallows casting.
                ShowRightError("This content can't be played while an extended or mirrored screen is connected. Disconnect the second display to continue.");
                return;
            }

            // OS screen sharing blocks all content.
            if (ScreenShareDetection.IsScreenSharingActive())
            {
                // Screen sharing blocks playback whatever the casting setting is.
                ShowRightError("This content can't be played while screen sharing is active. Stop sharing your screen to continue.");
                return;
            }

            // The playlist item's type wins over the content's type. The value is trimmed and
            // lower-cased, and when both are null the empty string reaches the unsupported-type
            // error at the end.
            var effectiveType = (playlistItem.ContentType ?? content.ContentType ?? string.Empty).Trim().ToLowerInvariant();

            // PDFs: take the course download lock, download the document into
            // the offline cache, then open the local copy.
            if (effectiveType == "pdf")
            {
                // A conflict means another device holds the course lock, and the backend's status
                // text is shown when present.
                var (lockOk, lockConflict, lockConflictStatus) =
                    await _drmApi.SetDownloadLockAsync(_courseId, "lock");
                if (lockConflict)
                {
                    await HandleContentLoadFailureAsync(
                        lockConflictStatus
                        ?? "This course is locked to another device. Delete the download there first.");
                    return;
                }
                // If the lock call neither succeeds nor conflicts, the download still goes ahead,
                // but the lock status is not recorded.
                if (lockOk) _downloadLockStatus = "Locked";

                ShowRightStatus("Downloading document…");
                // Without a signed-in user the download is keyed to Guid.Empty. Progress text
                // arrives through the callback and is marshalled to the UI thread.
                var (pdfResult, pdfError) = await _offlineManager.DownloadAsync(
                    ActiveUserTracker.CurrentUserId ?? Guid.Empty,
                    content.Id,
                    content.ContentType ?? "pdf",
                    _courseId,
                    content.Title ?? "Untitled lesson",
                    progressText => Dispatcher.Dispatch(() =>
                    {
                        // The prefix match is ordinal, so only that exact wording shows as a short
                        // toast. All other progress text replaces the status in the right pane.
                        if (progressText.StartsWith("Waiting for the current download", StringComparison.Ordinal))
                        {
                            Toast
                                .Make(progressText, ToastDuration.Short, textSize: 14)
                                .Show();
                            return;
                        }
                        ShowRightStatus(progressText);
                    }),
                    watermarkEnabled: _watermarkEnabled,
                    watermarkText: _watermarkText);
                if (!pdfResult)
                {
                    await HandleContentLoadFailureAsync(pdfError ?? "Couldn't download this document.");
                    return;
                }
                // Reflect the cache in the row's download icon.
                MarkRowDownloaded(content.Id);

                // The local copy opens through the same offline path used at the top. Later taps
                // on this PDF return from that early shortcut.
                if (!await TryPlayFromOfflineDownloadAsync(content, row))
                    ShowRightError("Downloaded, but couldn't open the document. Please try again.");
                return;
            }

            if (effectiveType == "video")
            {
                // Soft pre-check: stop early when this device isn't bound and
                // every device seat is already taken.
                var (seatReached, _, seatStatus) =
                    await _leaseService.GetLeaseStatusAsync(_accessId);
                // Unlike the audio and PDF gate, an active lease does not block here, and the
                // check runs even when a lease is already held. Example: MaxDevices 3,
                // BoundDeviceCount 3 and an unbound device means blocked; with 2 bound, it
                // proceeds.
                if (seatReached && seatStatus is not null
                    && !seatStatus.IsCurrentDeviceBound
                    && seatStatus.MaxDevices > 0
                    && seatStatus.BoundDeviceCount >= seatStatus.MaxDevices)
                {
                    ShowDeviceBlockedError(seatStatus);
                    return;
                }

                // Video: VOD lease path.
                var vodResult = await _api.AcquireVodLeaseAsync(playlistItem.CourseContentId);
                // A success result without a streaming URL is handled as a lease error too.
                if (!vodResult.Success || vodResult.Vod is null || string.IsNullOrWhiteSpace(vodResult.Vod.StreamingUrl))
                {
                    await HandleVodLeaseErrorAsync(vodResult);
                    return;
                }
                var contentPlayback = MapVodToContentPlayback(vodResult.Vod, playlistItem);

                // The resolved watermark replaces whatever the lease returned. The watermark is
                // enabled only when the resolved text is non-blank.
                var watermark = await WatermarkResolver.ResolveAsync(_watermarkEnabled, _watermarkText);
                contentPlayback.WatermarkEnabled = !string.IsNullOrWhiteSpace(watermark);
                contentPlayback.WatermarkText = watermark;

                // The old player is stopped and its analytics flushed before the new view takes
                // the host.
                ShowMediaHost(PlayerHost);
                StopAndClearActivePlayer();
                // The watched seconds passed in use the backend value, else the local prior value,
                // with no percentage fallback. The last callback refreshes the page's watch-time
                // limits and discards the task.
                var videoView = new VideoPlayerView(
                    contentPlayback,
                    ShowThumbnail,
                    _courseId,
                    _accessId,
                    _watchtimeType,
                    WatchedHours(),
                    AllowedDurationHours(),
                    _watchTimeFactor,
                    _allowCasting,
                    playlistItem.DurationSeconds,
                    accurateWatchedSecondsForContent
                        ?? GetPriorWatchedSecondsForContent(playlistItem.CourseContentId),
                    () => _ = RefreshWatchTimeLimitsAsync());
                // The player's fullscreen button drives the page-level
                // fullscreen entry/exit.
                videoView.OnToggleFullscreen = SetVideoFullscreen;
                PlayerHost.Content = videoView;
                // The lease heartbeat starts only when the lease carries an id.
                if (contentPlayback.LeaseId is { } pLease)
                    StartLeaseHeartbeat(pLease);
                return;
            }

            if (effectiveType == "audio")
            {
                // Audio takes the plain playback endpoint, with no lease and no heartbeat. It
                // still reuses VideoPlayerView.
                var (pbOk, pbErr, contentPlayback) = await _api.GetContentPlaybackAsync(playlistItem.CourseContentId);
                if (!pbOk || contentPlayback is null || string.IsNullOrWhiteSpace(contentPlayback.StreamUrl))
                {
                    await HandleContentLoadFailureAsync(pbErr ?? "Couldn't load this audio.");
                    return;
                }

                var watermark = await WatermarkResolver.ResolveAsync(_watermarkEnabled, _watermarkText);
                contentPlayback.WatermarkEnabled = !string.IsNullOrWhiteSpace(watermark);
                contentPlayback.WatermarkText = watermark;

                ShowMediaHost(PlayerHost);
                StopAndClearActivePlayer();
                var audioView = new VideoPlayerView(
                    contentPlayback,
                    ShowThumbnail,
                    _courseId,
                    _accessId,
                    _watchtimeType,
                    WatchedHours(),
                    AllowedDurationHours(),
                    _watchTimeFactor,
                    _allowCasting,
                    playlistItem.DurationSeconds,
                    accurateWatchedSecondsForContent
                        ?? GetPriorWatchedSecondsForContent(playlistItem.CourseContentId),
                    () => _ = RefreshWatchTimeLimitsAsync());
                audioView.OnToggleFullscreen = SetVideoFullscreen;
                PlayerHost.Content = audioView;
                return;
            }

            if (effectiveType is "livesession" or "live")
            {
                // Live details come from the tapped content, not the playlist item.
                var live = content.LiveSessionDetails;
                var joinUrl = live?.JoinUrl;
                if (string.IsNullOrWhiteSpace(joinUrl))
                {
                    ShowRightError("This live session isn't available to join right now.");
                    return;
                }

                // Zoom sessions join inside the app through the Zoom SDK.
                if (!string.IsNullOrWhiteSpace(live?.Platform)
                    && live.Platform.Contains("zoom", StringComparison.OrdinalIgnoreCase)
                    && live != null)
                {
                    // A non-null reason means the current display setup isn't allowed under this
                    // course's casting rule.
                    var displayReason = DisplayConfigurationCheck
                        .GetDisplayRestrictionReason(_allowCasting);
                    if (displayReason is not null)
                    {
                        ShowRightError(displayReason);
                        return;
                    }
                    if (ScreenShareDetection.IsScreenSharingActive())
                    {
                        ShowRightError("This live session can't be joined while screen sharing is active.");
                        return;
                    }
                    try
                    {
                        // If the Zoom service can't be resolved, both Zoom branches below are
                        // skipped and control falls through to the YouTube and browser paths.
                        var zoom = IPlatformApplication.Current?.Services?
                            .GetService(typeof(IZoomService))
                            as IZoomService;
                        // An explicit meeting id wins; otherwise the number is parsed from the
                        // join URL.
                        var meetingNumber = !string.IsNullOrWhiteSpace(live.ZoomMeetingId)
                            ? live.ZoomMeetingId
                            : ExtractZoomMeetingNumber(joinUrl);
                        // Passcode: prefer the explicit ZoomMeetingPassword, else
                        // fall back to JoinPasscode. Empty when there is none.
                        var password = live.ZoomMeetingPassword ?? live.JoinPasscode ?? string.Empty;
                        // With the service available but no meeting number, the user gets an error
                        // and there is no browser fallback.
                        if (zoom is not null && string.IsNullOrWhiteSpace(meetingNumber))
                        {
                            ShowRightError(ZoomResult.DescribeFor(
                                ZoomJoinOutcome.MissingMeetingNumber));
                            return;
                        }
                        if (zoom is not null && !string.IsNullOrWhiteSpace(meetingNumber))
                        {
                            ShowRightStatus("Joining the live session…");
                            // Fetch the join data and SDK credentials from the
                            // backend just in time.
                            var joinSvc = new LiveSessionApiService();
                            // The join call may yield null. Credential resolution then receives
                            // null key and token, and a missing result stops the join.
                            var join = await joinSvc.ZoomJoinAsync(live.LiveSessionId);
                            var creds = await ZoomCredentials
                                .ResolveAsync(join?.SdkKey, join?.SdkJwt);
                            if (!creds.HasValue)
                            {
                                ShowRightError(ZoomResult.DescribeFor(
                                    ZoomJoinOutcome.MissingCredentials));
                                return;
                            }
                            var (sdkKey, sdkSecret) = creds.Value;

                            // Init failures show the SDK's message, or a description of the
                            // outcome.
                            var initRes = await zoom.InitAsync(sdkKey, sdkSecret);
                            if (!initRes.Success)
                            {
                                ShowRightError(initRes.Message ?? ZoomResult.DescribeFor(initRes.Outcome));
                                return;
                            }

                            // Report the leave once when the meeting ends.
                            // Fire-and-forget.
                            Guid zoomSessionId = live.LiveSessionId;
                            var zoomLeaveApi = new LiveSessionApiService();
                            bool zoomLeaveFired = false;
                            Action? onZoomEnded = null;
                            // The handler unsubscribes itself, and the flag limits the leave
                            // report to one even if the event is raised again.
                            onZoomEnded = () =>
                            {
                                zoom.MeetingEnded -= onZoomEnded;
                                onZoomEnded = null;
                                if (!zoomLeaveFired)
                                {
                                    zoomLeaveFired = true;
                                    zoomLeaveApi.ZoomLeaveAsync(zoomSessionId);
                                }
                            };
                            zoom.MeetingEnded += onZoomEnded;

                            // The display name shown inside the Zoom meeting comes
                            // from the cached login profile.
                            var authUser = await AuthUserCache.LoadAsync();
                            var displayName = string.IsNullOrWhiteSpace(authUser?.FullName)
                                ? "Student"
                                : authUser!.FullName!.Trim();
                            // The backend's join URL is preferred over the one on the content.
                            var joinRes = await zoom.JoinMeetingAsync(
                                meetingNumber, password, displayName, join?.JoinUrl ?? joinUrl,
                                _allowCasting);
                            // On a failed join the handler is removed, so no leave is reported for
                            // a meeting that was never entered.
                            if (!joinRes.Success)
                            {
                                zoom.MeetingEnded -= onZoomEnded!;
                                ShowRightError(joinRes.Message ?? ZoomResult.DescribeFor(joinRes.Outcome));
                            }
                            // This returns after a join attempt whether it succeeded or not; only
                            // an exception reaches the browser fallback.
                            return;
                        }
                    }
                    catch (Exception zoomJoinEx)
                    {
                        // Fall through to the browser.
                        CrashLogger.Log(zoomJoinEx, "CoursePlayerPage.ZoomJoin");
                    }
                }

                // YouTube live sessions play in an in-app page. If that fails,
                // we drop back to the external link below.
                if (!string.IsNullOrWhiteSpace(live?.Platform) &&
                    live.Platform.Contains("youtube", StringComparison.OrdinalIgnoreCase))
                {
                    // When no video id can be extracted, the session opens in the external
                    // launcher below.
                    var videoId = ExtractYouTubeVideoId(joinUrl);
                    if (videoId is not null)
                    {
                        try
                        {
                            var watermark = await WatermarkResolver
                                .ResolveAsync(_watermarkEnabled, _watermarkText);
                            // Without session details the id is Guid.Empty. The title falls back
                            // from the content title to the session title to "Live session".
                            await Navigation.PushAsync(new LiveWebPlayerPage(
                                live?.LiveSessionId ?? Guid.Empty, videoId,
                                content.Title ?? live?.Title ?? "Live session",
                                joinUrl, _allowCasting,
                                watermark));
                            return;
                        }
                        catch (Exception ytEx)
                        {
                            CrashLogger.Log(ytEx, "CoursePlayerPage.OpenInAppLive");
                        }
                    }
                }

                try
                {
                    // This is reached for other platforms, for a missing YouTube id, or after a
                    // logged Zoom or YouTube failure.
                    await Launcher.OpenAsync(joinUrl);
                }
                catch (Exception launchEx)
                {
                    CrashLogger.Log(launchEx, "CoursePlayerPage.OpenLiveExternal");
                    ShowRightError("Couldn't open this live session. Check your connection and try again.");
                }
                return;
            }

            if (effectiveType == "exam")
            {
                // The monitor is null unless proctoring started above. The callback ties each new
                // exam attempt id to that monitor.
                var examPage = new ExamPage(
                    playlistItem.CourseContentId,
                    _proctoringMonitor,
                    attemptId => _proctoringMonitor?.SetExamAttemptId(attemptId),
                    _allowCasting);
                await Navigation.PushAsync(examPage);
                return;
            }

            if (effectiveType == "opencontent")
            {
                // Only the first download URL is used.
                var oc = content.OpenContentDetails;
                var url = oc?.DownloadUrl1;
                if (string.IsNullOrWhiteSpace(url))
                {
                    ShowRightError("No URL configured for this content.");
                    return;
                }

                // OpenPDF — shown in the PDF host as a preview web page with
                // screen capture blocked and download / sign-in links cut off.
                if ((oc.MediaType ?? string.Empty).Trim().Equals("OpenPdf", StringComparison.OrdinalIgnoreCase))
                {
                    if (Connectivity.Current.NetworkAccess == NetworkAccess.None)
                    {
                        ShowRightError("You are offline! An internet connection is required to open this content.");
                        return;
                    }

                    // Screen capture protection is switched on for this page before the preview
                    // loads.
                    var previewUrl = ConvertToGoogleDrivePreviewUrl(url);
                    ScreenCaptureProtection.Enable(this);
                    var openPdfWebView = new WebView
                    {
                        Source = new UrlWebViewSource { Url = previewUrl },
                        HorizontalOptions = LayoutOptions.Fill,
                        VerticalOptions = LayoutOptions.Fill,
                        BackgroundColor = Colors.Black,
                    };
                    // Any navigation to a direct-download URL or a Google sign-in page is
                    // cancelled. For example, a URL containing "export=download" never loads.
                    openPdfWebView.Navigating += (_, navArgs) =>
                    {
                        var target = navArgs.Url ?? string.Empty;
                        if (target.Contains("/uc?", StringComparison.OrdinalIgnoreCase)
                            || target.Contains("export=download", StringComparison.OrdinalIgnoreCase)
                            || target.Contains("accounts.google.com", StringComparison.OrdinalIgnoreCase)
                            || target.Contains("google.com/signin", StringComparison.OrdinalIgnoreCase))
                        {
                            navArgs.Cancel = true;
                        }
                    };
                    // After every navigation the handler waits 900 ms, then injects a style block.
                    // Script errors are swallowed and the viewer stays as loaded.
                    openPdfWebView.Navigated += async (_, _) =>
                    {
                        await Task.Delay(900);
                        try
                        {
                            // Hide the viewer's download button and account bar.
                            await openPdfWebView.EvaluateJavaScriptAsync(@"(function(){
    var s=document.createElement('style');
    s.textContent=[
        '[data-tooltip=""Download""]',
        '[aria-label=""Download""]',
        '.ndfHFb-c4YZDc-Wrql6b',
        '.a-b-o-y-Ob-Lb',
        '.gb_oc','.gb_La',
        '.docs-homescreen-gb-container'
    ].join(',')+'{ display:none!important }';
    document.head.appendChild(s);
})();");
                        }
                        catch
                        {
                        }
                    };
                    // The preview is shown in the PDF host, not pushed as a page.
                    SetSelectedRow(row);
                    ShowMediaHost(PdfViewerHost);
                    PdfViewerHost.Content = openPdfWebView;
                    return;
                }

                // Open content that is not an OpenPdf is tried as a YouTube link first, with
                // Guid.Empty as the session id.
                var youtubeId = ExtractYouTubeVideoId(url);
                if (youtubeId is not null)
                {
                    try
                    {
                        var wm = await WatermarkResolver.ResolveAsync(_watermarkEnabled, _watermarkText);
                        await Navigation.PushAsync(new LiveWebPlayerPage(
                            Guid.Empty, youtubeId, content.Title ?? oc.Name ?? "Video",
                            url, _allowCasting, wm));
                        return;
                    }
                    catch (Exception ytOocEx)
                    {
                        CrashLogger.Log(ytOocEx, "CoursePlayerPage.OpenContentYouTube");
                        // fall through to external
                    }
                }

                try
                {
                    // Any other URL, or a YouTube link that failed to open in the app, goes to the
                    // system launcher.
                    await Launcher.OpenAsync(url);
                }
                catch (Exception launchEx)
                {
                    CrashLogger.Log(launchEx, "CoursePlayerPage.OpenContentExternal");
                    ShowRightError("Couldn't open this content. Please try again.");
                }
                return;
            }

            // Unrecognised types land here, including an empty type.
            ShowRightError("Playback for this content type isn't built into the app yet.");
        }
        finally
        {
            // This finally covers every return in the second phase, including after a page push or
            // an external launch.
            _isOpeningContent = false;
        }
    }

    /// <summary>
    /// Lease fields are copied onto the playback model. Ids and title fall back to the playlist
    /// item, MediaType is fixed to "Video", and null flags become false.
    /// </summary>
    private static ContentPlaybackDto MapVodToContentPlayback(
        VodUrlsDto vod,
        PlaylistContentDto playlistItem)
    {
        return new ContentPlaybackDto
        {
            MediaType = "Video",
            CourseContentId = vod.CourseContentId ?? playlistItem.CourseContentId,
            ContentId = vod.ContentId ?? playlistItem.ContentId,
            Title = vod.Title ?? playlistItem.Title,
            PreviewImageUrl = vod.PreviewImageUrl,
            CourseId = vod.CourseId,
            CourseTitle = vod.CourseTitle,
            WatermarkEnabled = vod.WatermarkEnabled ?? false,
            WatermarkText = vod.WatermarkText,
            StreamUrl = vod.StreamingUrl,
            MimeType = vod.ContentType,
            DurationSeconds = vod.DurationSeconds,
            StartPosition = vod.StartPosition,
            WatchPercentage = vod.WatchPercentage,
            IsCompleted = vod.IsCompleted ?? false,
            Format = vod.Format,
            Resolutions = vod.Resolutions,
            PlaybackSpeedLimit = vod.PlaybackSpeedLimit,
            QualityLimit = vod.QualityLimit,
            // Forward LeaseId for the lease heartbeat and QualityUrls for
            // the in-player quality picker.
            LeaseId = vod.LeaseId,
            QualityUrls = vod.QualityUrls,
            AllowScreenRecord = vod.AllowScreenRecord,
        };
    }

    /// <summary>
    /// The thumbnail, loading, error and device-blocked panes are hidden, and only the host passed
    /// in is shown. Passing any other view hides all three hosts.
    /// </summary>
    private void ShowMediaHost(ContentView host)
    {
        ThumbnailView.IsVisible = false;
        RightLoadingView.IsVisible = false;
        RightErrorView.IsVisible = false;
        DeviceBlockedScrollView.IsVisible = false;
        PlayerHost.IsVisible = host == PlayerHost;
        PdfViewerHost.IsVisible = host == PdfViewerHost;
        ExamHost.IsVisible = host == ExamHost;
    }

    /// <summary>
    /// This acts only when PlayerHost holds a VideoPlayerView. Playback is stopped, then analytics
    /// flushed, then the host cleared; any other content is left in place.
    /// </summary>
    private void StopAndClearActivePlayer()
    {
        if (PlayerHost.Content is VideoPlayerView currentPlayer)
        {
            currentPlayer.StopPlayback();
            currentPlayer.FlushAnalyticsOnTeardown();
            PlayerHost.Content = null;
        }
    }
}
