/*
 * Shows the outcome of one exam attempt. When navigation sets a positive attemptId, the setter
 * starts LoadAsync, which fetches the result through ExamService and fills in the level, score,
 * skill list and pending-review text. IsBusy and Message drive the loading and error states, and
 * the back command returns to the exam list.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ELRANO.Client.Helpers;
using ELRANO.Client.Models;
using ELRANO.Client.Services;

namespace ELRANO.Client.ViewModels;

[QueryProperty(nameof(AttemptId), "attemptId")]
public class ResultViewModel : ObservableObject
{
    private readonly ExamService _exams;

    private int _attemptId;
    private bool _isBusy;
    private string? _message;

    public ResultViewModel(ExamService exams)
    {
        _exams = exams;
        BackToExamsCommand = new AsyncRelayCommand(() => Shell.Current.GoToAsync("//examlist"));
    }

    public int AttemptId
    {
        get => _attemptId;
        set
        {
            // LoadAsync is started without being awaited, so the setter returns at once. Setting
            // the same id again doesn't reload, and zero or negative ids never load.
            if (SetProperty(ref _attemptId, value) && value > 0)
                LoadAsync();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set { if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(IsNotBusy)); }
    }

    public bool IsNotBusy => !IsBusy;

    public string? Message
    {
        get => _message;
        set { if (SetProperty(ref _message, value)) OnPropertyChanged(nameof(HasMessage)); }
    }

    public bool HasMessage => !string.IsNullOrEmpty(Message);

    private string _nivelGlobal = "—";
    public string NivelGlobal { get => _nivelGlobal; set => SetProperty(ref _nivelGlobal, value); }

    private string? _puntajeGlobal;
    public string? PuntajeGlobal { get => _puntajeGlobal; set => SetProperty(ref _puntajeGlobal, value); }

    public ObservableCollection<ResultSkill> Habilidades { get; } = new();

    private string? _pendientes;
    public string? Pendientes
    {
        get => _pendientes;
        set { if (SetProperty(ref _pendientes, value)) OnPropertyChanged(nameof(HasPendientes)); }
    }

    public bool HasPendientes => !string.IsNullOrEmpty(Pendientes);

    public ICommand BackToExamsCommand { get; }

    private async Task LoadAsync()
    {
        Message = null;
        IsBusy = true;
        try
        {
            var result = await _exams.GetResultAsync(AttemptId);

            // A null level code shows "En proceso" in place of the default dash.
            NivelGlobal = result.NivelGlobalCode ?? "En proceso";
            // The 0.## format drops trailing zeros, so 7.50 shows as 7.5 and 8.00 as 8. A null
            // score hides the line.
            PuntajeGlobal = result.PuntajeGlobal is decimal p ? $"Puntaje global: {p:0.##}" : null;

            // The skill list is cleared before it is refilled, so a reload doesn't duplicate
            // entries.
            Habilidades.Clear();
            foreach (var s in result.Habilidades) Habilidades.Add(s);

            // Two pending items X and Y become "Pendiente de evaluación humana: X, Y". An empty
            // list sets the text to null, so HasPendientes turns false.
            Pendientes = result.PendientesEvaluacionHumana.Count > 0
                ? "Pendiente de evaluación humana: " + string.Join(", ", result.PendientesEvaluacionHumana)
                : null;
        }
        catch (ApiException ex)
        {
            Message = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
