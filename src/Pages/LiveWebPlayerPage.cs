/*
 * Shows a fixed-height stage with either the display restriction reason or the YouTube embed for
 * videoId, with the title below it. A non-blank watermark is laid over the stage in both cases.
 */
using WelriNix.Maui.Student.Services.Vision;

namespace WelriNix.Maui.Student.Pages;

// A YouTube live session or video inside the app, with the student's watermark over it.
public class LiveWebPlayerPage : ContentPage
{
    public LiveWebPlayerPage(Guid liveSessionId, string videoId, string title, string joinUrl, bool allowCasting, string? watermark)
    {
        Title = title;
        var stage = new Grid { HeightRequest = 320 };
        if (DisplayConfigurationCheck.GetDisplayRestrictionReason(allowCasting) is { } reason)
            stage.Children.Add(new Label { Text = reason, Padding = 16 });
        else
            stage.Children.Add(new WebView { Source = new UrlWebViewSource { Url = $"https://www.youtube.com/embed/{videoId}?autoplay=1" } });
        // InputTransparent lets taps pass through the watermark to the web view.
        if (!string.IsNullOrWhiteSpace(watermark))
            stage.Children.Add(new Label
            {
                Text = watermark,
                Opacity = 0.45,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true,
            });

        Content = new VerticalStackLayout
        {
            Children = { stage, new Label { Text = title, FontSize = 18, FontAttributes = FontAttributes.Bold, Padding = 16 } },
        };
    }
}
