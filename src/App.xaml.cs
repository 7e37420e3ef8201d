using ELRANO.Client.Services;

namespace ELRANO.Client;

public partial class App : Application
{
    private readonly ProctorService _proctor;

    public App(ProctorService proctor)
    {
        InitializeComponent();
        _proctor = proctor;
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new AppShell());
        // Cada pérdida de foco de la ventana se informa; ProctorService solo la cuenta durante un examen.
        window.Deactivated += (_, _) => _proctor.ReportAppLostFocus();
        return window;
    }
}
