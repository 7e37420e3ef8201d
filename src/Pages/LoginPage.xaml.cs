/*
 * Shows the login form, bound to a view model injected by the container.
 */
using ELRANO.Client.ViewModels;

namespace ELRANO.Client.Pages;

public partial class LoginPage : ContentPage
{
    public LoginPage(LoginViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
