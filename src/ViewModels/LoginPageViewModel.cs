/*
 * Holds only the sign-in page's title, "Sign in" by default.
 */
namespace WelriNix.Maui.Student.ViewModels;

public class LoginPageViewModel
{
    public string Title { get; set; } = "Sign in";
}
