/*
 * Backs the end-of-exam screen. The "estado" navigation query sets Estado, and the title, message
 * and icon depend on whether it equals "cancelado", ignoring case. Any other value, including the
 * default, shows the completed texts. The back command returns to the exam list.
 */
using System.Windows.Input;
using ELRANO.Client.Helpers;

namespace ELRANO.Client.ViewModels;

[QueryProperty(nameof(Estado), "estado")]
public class FinishedViewModel : ObservableObject
{
    private string _estado = "completado";

    public string Estado
    {
        get => _estado;
        set
        {
            // The derived properties have no fields of their own, so they are re-announced only
            // when Estado actually changes.
            if (SetProperty(ref _estado, value))
            {
                OnPropertyChanged(nameof(Titulo));
                OnPropertyChanged(nameof(Mensaje));
                OnPropertyChanged(nameof(Icono));
                OnPropertyChanged(nameof(EsCancelado));
            }
        }
    }

    public bool EsCancelado => string.Equals(Estado, "cancelado", StringComparison.OrdinalIgnoreCase);

    public string Icono => EsCancelado ? "⚠️" : "✅";

    public string Titulo => EsCancelado ? "Examen cancelado" : "Tu examen terminó";

    public string Mensaje => EsCancelado
        ? "Tu examen se canceló porque saliste de la aplicación durante la prueba. Tu profesor fue notificado; contáctalo si necesitas presentarlo de nuevo."
        : "Gracias. Tus respuestas se enviaron correctamente. Tu profesor revisará tu desempeño.";

    public ICommand BackCommand { get; }

    public FinishedViewModel()
    {
        BackCommand = new AsyncRelayCommand(() => Shell.Current.GoToAsync("//examlist"));
    }
}
