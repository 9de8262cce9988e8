using WelriNix.Maui.Student.Pages;
using WelriNix.Maui.Student.Services.Zoom;
using WelriNix.Maui.Student.ViewModels;

namespace WelriNix.Maui.Student;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        // One meeting service for the app's life: the live branch resolves it from the app's services.
        builder.Services.AddSingleton<IZoomService, ZoomService>();
        builder.Services.AddTransient<LoginPageViewModel>();
        builder.Services.AddTransient<LoginPage>();
        builder.Services.AddTransient<MainPage>();
        return builder.Build();
    }
}
