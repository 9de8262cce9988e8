/*
 * Login page that builds its XAML layout, then binds to the supplied view model.
 */
using WelriNix.Maui.Student.ViewModels;

namespace WelriNix.Maui.Student.Pages;

public partial class LoginPage : ContentPage
{
    public LoginPage(LoginPageViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
    /// <summary>
    /// Skips InitializeComponent and sets no binding context.
    /// </summary>
    public LoginPage() { }
}
