using WelriNix.Maui.Student.Pages;

namespace WelriNix.Maui.Student;

public partial class App : Application
{
    private readonly IServiceProvider _services;

    // The pages are built in CreateWindow, after InitializeComponent: their XAML reads the colours
    // that only the app's merged resources hold.
    public App(IServiceProvider services)
    {
        InitializeComponent();
        _services = services;
    }

    protected override Window CreateWindow(IActivationState? activationState) =>
        new(new NavigationPage(_services.GetRequiredService<MainPage>()));
}
