using System.Runtime.CompilerServices;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using WelriNix.Maui.Student.Pages.Exams;
using WelriNix.Maui.Student.Pages.Sections;
using WelriNix.Maui.Student.Services.Api;
using WelriNix.Maui.Student.Services.Offline;

namespace WelriNix.Maui.Student.Pages;

public partial class CoursePlayerPage : ContentPage
{
    // Re-fetches the student's current-course list to pick up a possible Watchtime Change made while
    // they're mid-session. Offline failures are silently swallowed — the stale limits stay valid.
    private async Task RefreshWatchTimeLimitsAsync()
    {
        try
        {
            var (success, _, list) = await _api.GetMyCoursesAsync();
            if (!success) return;

            // Course ids are compared case-insensitively, so the list and this page may differ in
            // casing. If the course is no longer in the list, every field keeps its previous
            // value.
            var fresh = list.FirstOrDefault(c => string.Equals(c.CourseId, _courseId, StringComparison.OrdinalIgnoreCase));
            if (fresh == null) return;
            _courseEnableProctoring = fresh.EnableProctoring;
            _watchtimeType = fresh.WatchtimeType;
            _watchTime = fresh.WatchTime;
            _totalAllowedDurationHours = fresh.TotalAllowedDurationHours;
            _totalAllowedDurationFormatted = fresh.TotalAllowedDurationFormatted;
            _downloadLockDeviceId = fresh.DownloadLockDeviceId;
            _downloadLockDeviceName = fresh.DownloadLockDeviceName;
            _downloadLockStatus = fresh.DownloadLockStatus;
            _watchTimeFactor = fresh.WatchTimeFactor;
            _allowCasting = fresh.AllowCasting;
            _deviceLockingType = fresh.DeviceLockingType;
            _opensType = fresh.OpensType;
            _opens = fresh.Opens;
            _accessCount = fresh.AccessCount;
            _watermarkEnabled = fresh.WatermarkEnabled;
            // Re-apply the live overlay too — the student may have toggled their
            // watermark preference in the Courses tab while this page was open and
            // we don't want them to have to close this one to see their new setting.
            _watermarkText = fresh.WatermarkText;

            // Pull fresh per-content watched seconds for this access and seed
            // the local offline caches, then refresh the local watched state.
            await LoadPastInteractionsAsync();

            // Runs after LoadPastInteractionsAsync so the local watched state is rebuilt from
            // caches that were just seeded.
            await RefreshLocalCourseWatchedAsync();
        }
        catch (Exception)
        {
            /* ignore — offline sessions keep the last-known limits */
        }
    }

    // -------- Watchtime / unit timer (Progress clock) ---------- //

    // Total watched seconds recorded in past interactions for one content,
    // or null while the past interactions haven't been loaded.
    private double? GetPriorWatchedSecondsForContent(int courseContentId)
    {
        if (_pastInteractions == null) return null;
        // Content with no recorded interactions sums to 0, not null. Null only means the list
        // hasn't loaded yet, so callers can tell "nothing watched" apart from "unknown".
        return _pastInteractions
            .Where(x => x.CourseContentId == courseContentId)
            .Sum(x => x.WatchedSeconds);
    }

    // Flush the player's unflushed analytics, then refresh the watch-time
    // limits and the course progress so the sidebar badges / Progress %
    // reflect any progress the student just made.
    private async Task FlushAnalyticsThenRefreshLimitsAsync(VideoPlayerView player)
    {
        await player.FlushAnalyticsAsync();
        // The flush runs before the refresh so that the interactions fetched next already include
        // the seconds the player just sent.
        await RefreshWatchTimeLimitsAsync();
        // Re-fetch course progress so the Progress % reflects the flush.
        await RefreshCourseProgressAsync();
    }

    // Fetches past video interactions and seeds ContentWatchedSecondsCache so the
    // "Progress" timer can show accumulated watchtime even after the app restarts.
    private async Task LoadPastInteractionsAsync()
    {
        try
        {
            // Pages of 50 are read until a short one, so interactions past the first page count too.
            List<InteractionDto>? items = null;
            for (var page = 1; ; page++)
            {
                var (success, _, result) = await _analyticsApi.GetMyInteractionsAsync(_accessId, null, page, 50);
                if (!success) return;
                if (result?.Items is not { } pageItems) break;
                (items ??= new()).AddRange(pageItems);
                if (pageItems.Count < 50) break;
            }

            // _pastInteractions is read by the content_watched lookups.
            _pastInteractions = items;
            // A successful response with no items clears _pastInteractions to null, so the lookups
            // go back to reporting "not loaded".
            if (_pastInteractions == null) return;

            var userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
            var tasks = new List<Task>();

            // Two display caches seeded from the same per-access list:
            //   - ContentWatchedSecondsCache  -> total watch time (sums every access)
            //   - ContentOpenCountCache       -> open counter (largest single AccessCount,
            //                                    never a sum — "1 of N attempts" must
            //                                    never exceed the attempt limit)
            foreach (var grp in _pastInteractions.GroupBy(x => x.CourseContentId))
            {
                // Watch time adds up across accesses. For example, entries of 120 s and 300 s for
                // one content seed 420 s.
                var total = grp.Sum(x => x.WatchedSeconds);
                tasks.Add(ContentWatchedSecondsCache.SeedIfHigherAsync(userId, grp.Key, total));

                // Opens take the largest value instead. For example, AccessCount values of 2 and 3
                // seed 3, not 5.
                var maxOpens = grp.Max(x => x.AccessCount);
                tasks.Add(ContentOpenCountCache.SeedIfHigherAsync(userId, grp.Key, maxOpens));
            }

            // All cache seeds finish before progress is recomputed, so the Progress % reads the
            // seeded values.
            await Task.WhenAll(tasks);
            await RefreshCourseProgressAsync();
        }
        catch (Exception)
        {
            /* ignore — offline or first launch */
        }
    }

    // -------- Data loading + Population ---------- //

    private async Task LoadAsync()
    {
        ListLoadingView.IsVisible = true;
        ListErrorView.IsVisible = false;

        // Fire past-interaction load in parallel — it doesn't block render.
        _ = LoadPastInteractionsAsync();

        var userId = ActiveUserTracker.CurrentUserId ?? Guid.Empty;
        var (success, message, course) = await _api.GetCourseDetailAsync(_courseId);

        if (!success || course == null)
        {
            // Fall back to the last-known-good copy of this course detail so the
            // student can keep reviewing content offline.
            var cached = await CourseDetailCache.LoadAsync(userId, _courseId);
            if (cached != null)
            {
                // A cached copy is rendered with the offline banner flag set and is never written
                // back to the cache.
                RenderCourse(cached, isFromCache: true);
                return;
            }

            ListLoadingView.IsVisible = false;
            // The server's message is preferred, and the generic text is used only when none came
            // back.
            ListErrorLabel.Text = message ?? "Couldn't load this course. Please try again.";
            ListErrorView.IsVisible = true;
            return;
        }

        // Persist only authoritative online results — never echo a cached copy
        // back into the cache.
        _ = CourseDetailCache.SaveAsync(userId, _courseId, course);

        RenderCourse(course, isFromCache: false);
    }

    private void RenderCourse(StudentCourseDto course, bool isFromCache)
    {
        try
        {
            // Hide the Discussion tab.
            if (DiscussionButton != null) DiscussionButton.IsVisible = false;

            if (!string.IsNullOrWhiteSpace(course.Title))
            {
                CourseTitleLabel.Text  = course.Title;
                ThumbnailTitleLabel.Text = course.Title;
            }

            if (!string.IsNullOrWhiteSpace(course.ThumbnailUrl))
            {
                // A malformed ThumbnailUrl makes the Uri constructor throw. The catch below then
                // logs it and shows the display error in place of the list.
                ThumbnailImage.Source = ImageSource.FromUri(new Uri(course.ThumbnailUrl));
                ThumbnailPlaceholder.IsVisible = false;
            }
            else
            {
                ThumbnailPlaceholder.IsVisible = true;
            }

            var sections = course.Sections?.ToList() ?? new List<StudentCourseSectionDto>();
            // A course whose sections are all empty shows an error instead of an empty list. The
            // loading view is still hidden by the finally block.
            if (!sections.Any(s => s.Contents != null && s.Contents.Count > 0))
            {
                ListErrorLabel.Text = "This course doesn't have any content yet.";
                ListErrorView.IsVisible = true;
                return;
            }

            // Stash for the filter/search re-renderer.
            _allSectionsForFilter     = sections;
            // The filter and search re-render reads these two fields, so they must be set before
            // RenderFilteredContentList runs.
            _showOfflineBannerForFilter = isFromCache;

            // Populate filter chips from the data we have and reveal the bar.
            BuildFilterChips(sections);
            FilterBar.IsVisible = true;

            // Populate the Overview + Key Details panels from the same course DTO.
            PopulateCourseInfo(course);

            // Sidebar header shows total lesson count across all sections.
            var totalLessons = sections.Sum(s => s.Contents?.Count ?? 0);
            // For example, 1 gives "1 lesson" and 0 gives "0 lessons".
            SidebarLessonCountLabel.Text = totalLessons == 1 ? "1 lesson" : $"{totalLessons} lessons";
            SidebarHeader.IsVisible = true;

            // Fire-and-forget the progress fetch so its icon updates as soon as
            // it arrives, without delaying the body build.
            _ = UpdateCourseProgressAsync(sections);

            RenderFilteredContentList();
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, "CoursePlayerPage.RenderCourse");
            ListErrorLabel.Text     = "Couldn't display this course. Please try again.";
            ListErrorView.IsVisible = true;
        }
        finally
        {
            // Runs on every path, including the early return for empty content and the catch, so
            // the spinner never stays up.
            ListLoadingView.IsVisible = false;
        }
    }

    // -------- Filter / search helpers ---------- //

    // Stable lower-case type identifiers used for matching + display.
    // Backend ContentType values are PascalCase ("Video", "LiveSession", ...).
    private static string NormalizeTypeKey(string? contentType) =>
        (contentType ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "video"       => "video",
            "audio"       => "audio",
            "pdf"         => "pdf",
            "exam"        => "exam",
            "live" or "livesession" => "livesession",
            "opencontent" => "opencontent",
            var e         => e
        };

    /// <summary>
    /// The fallback indexes key[0], so the key must be non-empty. Keys reach here only from "all"
    /// and BuildFilterChips, which drops blank types.
    /// </summary>
    private static string TypeFilterLabel(string key) => key switch
    {
        "all"         => "All",
        "video"       => "Video",
        "audio"       => "Audio",
        "pdf"         => "PDF",
        "exam"        => "Exam",
        "livesession" => "Live",
        "opencontent" => "Open",
        _             => char.ToUpperInvariant(key[0]) + key[1..]
    };

    /// <summary>
    /// An empty key reads as "Lesson" instead of failing on key[0].
    /// </summary>
    private static string ContentTypeSingular(string key) => key switch
    {
        "video"       => "Video",
        "audio"       => "Audio",
        "pdf"         => "PDF",
        "exam"        => "Exam",
        "livesession" => "Live Session",
        "opencontent" => "Open Content",
        _             => string.IsNullOrEmpty(key) ? "Lesson"
                                                   : char.ToUpperInvariant(key[0]) + key[1..]
    };

    // Public Content Type value (Title Case: "Video", "Exam", ...) shown in row headers.
    private static string ContentTypeDisplay(string? contentType) =>
        ContentTypeSingular(NormalizeTypeKey(contentType));

    private static string ContentTypePlural(string key, int count)
    {
        // Only a count of exactly 1 is singular. For example, "Live Session" becomes "Live
        // Sessions" for 0 or 2.
        if (count == 1) return ContentTypeSingular(key);
        return ContentTypeSingular(key) + "s";
    }

    // Builds a "1 video · 3 exams" style summary for a section based on its content types.
    private static string BuildSectionCountSummary(StudentCourseSectionDto section)
    {
        var contents = section.Contents ?? new List<StudentCourseContentDto>();
        if (contents.Count == 0) return string.Empty;

        // Keys are normalised first, so "Live" and "LiveSession" count together under
        // "livesession".
        var counts = contents
            .GroupBy(c => NormalizeTypeKey(c.ContentType))
            .ToDictionary(g => g.Key, g => g.Count());

        // Stable display order (video, audio, pdf, exam, livesession, opencontent).
        var orderedKeys = new[] { "video", "audio", "pdf", "exam", "livesession", "opencontent" };
        var parts = new List<string>();
        foreach (var k in orderedKeys)
        {
            if (counts.TryGetValue(k, out var n) && n > 0)
                parts.Add($"{n} {ContentTypePlural(k, n)}");
        }
        // Any unknown types go last.
        foreach (var kv in counts)
        {
            // Known keys were already added in fixed order above, so they are skipped here to
            // avoid listing them twice.
            if (orderedKeys.Contains(kv.Key)) continue;
            if (kv.Value > 0 && !string.IsNullOrWhiteSpace(kv.Key))
                parts.Add($"{kv.Value} {ContentTypePlural(kv.Key, kv.Value)}");
        }

        // For example, 1 video and 3 exams give "1 Video · 3 Exams".
        return string.Join(" · ", parts);
    }

    private void BuildFilterChips(List<StudentCourseSectionDto> sections)
    {
        _availableFilterKeys.Clear();

        // Distinct normalised content-type values present in this course.
        var present = sections
            .SelectMany(s => s.Contents ?? new List<StudentCourseContentDto>())
            .Select(c => NormalizeTypeKey(c.ContentType))
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct()
            .ToList();

        // Order chips consistently with the fixed type ordering.
        var order = new[] { "video", "audio", "pdf", "exam", "livesession", "opencontent" };
        // Known types come first in fixed order, then unknown ones in first-seen order. For
        // example, present {exam, quiz, video} gives video, exam, quiz.
        var ordered = order.Where(present.Contains)
                           .Concat(present.Where(p => !order.Contains(p)))
                           .ToList();

        _availableFilterKeys.Add("all");
        _availableFilterKeys.AddRange(ordered);

        // Every render resets the filter to "all", because the previous key may not exist in the
        // new course.
        _activeTypeFilter = "all";
        UpdateFilterButtonLabel();
    }

    private void UpdateFilterButtonLabel()
    {
        if (FilterButtonLabel != null) FilterButtonLabel.Text = TypeFilterLabel(_activeTypeFilter);
    }

    private async void OnFilterButtonTapped(object sender, TappedEventArgs e)
    {
        if (_availableFilterKeys.Count == 0) return;

        var options = _availableFilterKeys
            .Select(k => (k == _activeTypeFilter ? "•  " : "") + TypeFilterLabel(k))
            .ToArray();

        var chosen = await DisplayActionSheet(
            "Filter by type", "Cancel", null, options);

        // A dismissed sheet can return null or the cancel text, and both leave the filter
        // unchanged.
        if (string.IsNullOrWhiteSpace(chosen) || chosen == "Cancel") return;

        // Strip the "•  " marker we added to indicate the active option, then map back.
        var cleaned = chosen.StartsWith("•  ") ? chosen["•  ".Length..] : chosen;
        // The chosen label is mapped back to a key by comparing labels, so labels must stay
        // distinct across the available keys.
        var match = _availableFilterKeys.FirstOrDefault(k => TypeFilterLabel(k) == cleaned);
        if (match == null) return;

        _activeTypeFilter = match;
        UpdateFilterButtonLabel();
        // The list is re-rendered on the main thread after the awaited sheet returns.
        MainThread.BeginInvokeOnMainThread(RenderFilteredContentList);
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        _searchText              = (e.NewTextValue ?? string.Empty).Trim();
        SearchClearButton.IsVisible = _searchText.Length > 0;
        RenderFilteredContentList();
    }

    private void OnSearchClearTapped(object sender, TappedEventArgs e)
    {
        SearchEntry.Text              = string.Empty;
        _searchText                   = string.Empty;
        SearchClearButton.IsVisible   = false;
        RenderFilteredContentList();
    }

    private void OnPageSizeChanged(object? sender, EventArgs e)
    {
        // Size events can fire with zero width before layout. Those are ignored so _lastWidth
        // keeps the last real width.
        if (Width <= 0) return;
        _lastWidth = Width;
        // ApplyResponsiveLayout delegates to the fullscreen layout while
        // fullscreen video is active, so rotations during fullscreen are
        // handled here too.
        ApplyResponsiveLayout(Width);
    }

    // Keeps the thumbnail card's height at 16:9 of its width. The
    // tolerance check keeps it idempotent when Width hasn't changed.
    private void OnThumbnailCardSizeChanged(object? sender, EventArgs e)
    {
        var w = ThumbnailCard.Width;
        if (w <= 0) return;
        // For example, a width of 320 gives a height of 180.
        var targetHeight = w * 9.0 / 16.0;
        if (Math.Abs(ThumbnailCard.HeightRequest - targetHeight) > 0.5)
            ThumbnailCard.HeightRequest = targetHeight;
    }

    // Decide the page shape for the current width.
    //   width <= 768  → Narrow phone mode: video top, content list below.
    //   width  > 768  → Two-column layout (default):
    //                    main column on the left, contents/details sidebar on the right,
    //                    sidebar wider once there's room.
    private void ApplyResponsiveLayout(double width)
    {
        // If no real width has been seen yet, layout falls back to 1000, which is the two-column
        // shape.
        if (width <= 0) width = _lastWidth > 0 ? _lastWidth : 1000;

        // When the page is in fullscreen video mode, delegate to the
        // fullscreen layout path.
        if (_isVideoFullscreen)
        {
            ApplyFullscreenLayout();
            return;
        }

        // Leaving fullscreen — reset the sidebar's anchoring, width request and
        // translation set in fullscreen mode, and hide the scrim and the
        // fullscreen contents button.
        SidebarPane.HorizontalOptions = LayoutOptions.Fill;
        // A WidthRequest of -1 clears the fixed width set in fullscreen, so the sidebar sizes from
        // its grid column again.
        SidebarPane.WidthRequest = -1;
        SidebarPane.TranslationX = 0;
        FullscreenDrawerScrim.IsVisible = false;
        FullscreenContentsButton.IsVisible = false;

        var isNarrow = width <= 768;
        _isNarrowLayout = isNarrow;

        // Definitions are rebuilt from scratch on each call. Adding without clearing would pile up
        // columns and rows on every resize.
        BodyGrid.ColumnDefinitions.Clear();
        BodyGrid.RowDefinitions.Clear();

        // Sidebar visibility (not applicable in fullscreen).
        SidebarPane.IsVisible = !_sidebarCollapsed;

        if (isNarrow)
        {
            // Stacked layout: 16:9 video media slot on top, sidebar fills the rest of the page.
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            BodyGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            BodyGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));

            Grid.SetRow(MainPane, 0);    Grid.SetColumn(MainPane, 0);
            Grid.SetRow(SidebarPane, 1); Grid.SetColumn(SidebarPane, 0);

            // The video slot is 16:9 of the width, clamped to between 200 and 420. For example,
            // 360 gives 202.5, 300 gives 168.75 (raised to 200), and 768 gives 432 (capped at
            // 420).
            MainPane.HeightRequest = Math.Clamp(width * 9.0 / 16.0, 200, 420);
            // Hide left/right divider when stacked vertically.
            SidebarDivider.IsVisible = false;
        }
        else
        {
            // The sidebar is 740 wide only above 1100. From 769 to 1100 it is 300.
            var sidebarWidth = width > 1100 ? 740.0 : 300.0;

            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // Collapsing keeps the second column at width 0, so the panes keep their column
            // indexes.
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition(_sidebarCollapsed
                ? new GridLength(0)
                : new GridLength(sidebarWidth)));
            BodyGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));

            Grid.SetRow(MainPane, 0);    Grid.SetColumn(MainPane, 0);
            Grid.SetRow(SidebarPane, 0); Grid.SetColumn(SidebarPane, 1);
            MainPane.HeightRequest = -1;
            SidebarDivider.IsVisible = !_sidebarCollapsed;
        }
    }

    // -------- Overview / Details tab switching ---------- //

    // Contents toggle switches between two column shapes:
    //   2 columns (default)  : video (Star) | panel (fixed width)
    //   1 column (collapsed) : video (Star) | panel (0)
    // The column count never changes — only the panel's width does.
    private void OnContentsToggleTapped(object? sender, TappedEventArgs e)
    {
        _sidebarCollapsed = !_sidebarCollapsed;
        // This reuses the last real width. If there isn't one yet, ApplyResponsiveLayout falls
        // back to 1000.
        ApplyResponsiveLayout(_lastWidth);
    }

    private void OnOverviewTabTapped(object? sender, TappedEventArgs e)
    {
        SetThumbnailTab(overview: true);
    }

    private void OnDetailsTabTapped(object? sender, TappedEventArgs e)
    {
        SetThumbnailTab(overview: false);
    }

    private void SetThumbnailTab(bool overview)
    {
        if (OverviewPanel == null || DetailsPanel == null) return;
        OverviewPanel.IsVisible = overview;
        DetailsPanel.IsVisible  = !overview;

        // Each key must exist in the app resources and hold a Color, or the lookup or cast throws.
        var theme = Application.Current!.Resources;
        var activeBg   = (Color)theme["RioGold"];
        var inactiveBg = (Color)theme["RioWhite"];
        var borderInactive = (Color)theme["RioBorder"];
        var mutedFg    = (Color)theme["RioGray500"];

        OverviewTab.BackgroundColor = overview ? activeBg   : inactiveBg;
        OverviewTab.Stroke          = overview ? activeBg   : borderInactive;
        // The active tab's label uses the inactive background colour so that it contrasts with the
        // active fill.
        OverviewTabLabel.TextColor  = overview ? inactiveBg : mutedFg;
        DetailsTab.BackgroundColor  = overview ? inactiveBg : activeBg;
        DetailsTab.Stroke           = overview ? borderInactive : activeBg;
        DetailsTabLabel.TextColor   = overview ? mutedFg     : inactiveBg;
    }
}
