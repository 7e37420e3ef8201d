/*
 * Drives the sign-in form. LoginCommand checks the fields, calls AuthService, rejects any role
 * other than "estudiante" by clearing the session again, and on success navigates to the exam
 * list. IsBusy disables the command while a request is in flight, and server errors are shown
 * through ErrorMessage.
 */
using System.Windows.Input;
using ELRANO.Client.Helpers;
using ELRANO.Client.Services;

namespace ELRANO.Client.ViewModels;

public class LoginViewModel : ObservableObject
{
    private readonly AuthService _auth;

    private string _username = string.Empty;
    private string _password = string.Empty;
    private string? _errorMessage;
    private bool _isBusy;

    public LoginViewModel(AuthService auth)
    {
        _auth = auth;
        // CanExecute reads IsBusy, so the IsBusy setter must raise RaiseCanExecuteChanged for the
        // button to be disabled and re-enabled.
        LoginCommand = new AsyncRelayCommand(LoginAsync, () => !IsBusy);
    }

    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (SetProperty(ref _isBusy, value))
                (LoginCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public ICommand LoginCommand { get; }

    private async Task LoginAsync()
    {
        ErrorMessage = null;

        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Ingresa tu usuario y contraseña.";
            return;
        }

        IsBusy = true;
        try
        {
            // Only the username is trimmed; the password is sent exactly as typed.
            var response = await _auth.LoginAsync(Username.Trim(), Password);

            // La app del estudiante solo admite estudiantes; si entra otro rol, se cierra la sesión.
            if (!string.Equals(response.RoleCode, "estudiante", StringComparison.OrdinalIgnoreCase))
            {
                _auth.Logout();
                ErrorMessage = "Esta aplicación es solo para estudiantes. Usa el portal web para administrar.";
                return;
            }

            // The password is cleared only after a successful student login; after an error it
            // stays in the field for another try.
            Password = string.Empty;
            await Shell.Current.GoToAsync("//examlist");
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught. Other exceptions still reset IsBusy in finally, but
            // they propagate out of the command.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
