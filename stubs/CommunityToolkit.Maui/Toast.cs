// Stand-in for CommunityToolkit.Maui's Toast: a phone shows it briefly; here it goes to the console.
namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }
}

namespace CommunityToolkit.Maui.Alerts
{
    using CommunityToolkit.Maui.Core;

    public sealed class Toast
    {
        private Toast(string text) => Text = text;

        public string Text { get; }

        public static Toast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) => new(message);

        public Task Show(CancellationToken token = default)
        {
            Console.WriteLine($"[toast] {Text}");
            return Task.CompletedTask;
        }
    }
}
