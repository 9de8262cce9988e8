using WelriNix.Maui.Student.Pages;

namespace WelriNix.Maui.Student;

public partial class App : Application
{
    private readonly MainPage _mainPage;

    public App(MainPage mainPage)
    {
        InitializeComponent();
        _mainPage = mainPage;
    }

    protected override Window CreateWindow(IActivationState? activationState) => new(new NavigationPage(_mainPage));
}
