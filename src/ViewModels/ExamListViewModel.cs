/*
 * Fills a bound collection with the student's available exams and, on a tap, starts an attempt and
 * navigates to the exam route with the new attempt id in the query. Both server calls go through
 * RunAsync, which clears the previous message, holds IsBusy during the call and shows an
 * ApiException's message on the page. Other exceptions are not caught there.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ELRANO.Client.Helpers;
using ELRANO.Client.Models;
using ELRANO.Client.Services;

namespace ELRANO.Client.ViewModels;

/// <summary>Exámenes asignados al estudiante; desde aquí se inicia un intento.</summary>
public class ExamListViewModel : ObservableObject
{
    private readonly ExamService _exams;

    private bool _isBusy;
    private string? _message;

    public ExamListViewModel(ExamService exams)
    {
        _exams = exams;
        // Command<T> passes the tapped exam in as the parameter, and the async lambda is not
        // awaited by the caller.
        StartCommand = new Command<AvailableExam>(async exam => await StartAsync(exam));
    }

    public ObservableCollection<AvailableExam> Exams { get; } = new();

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    public string? Message
    {
        get => _message;
        // HasMessage is computed, so its change is raised only when Message actually changes.
        set { if (SetProperty(ref _message, value)) OnPropertyChanged(nameof(HasMessage)); }
    }

    public bool HasMessage => !string.IsNullOrEmpty(Message);

    public ICommand StartCommand { get; }

    public Task LoadAsync() => RunAsync(async () =>
    {
        var exams = await _exams.GetAvailableAsync();
        // The collection is cleared and refilled in place, so the binding keeps the same instance.
        Exams.Clear();
        foreach (var e in exams) Exams.Add(e);
    });

    /// <summary>
    /// A null item, or a tap while a call is still running, does nothing, so a double tap cannot
    /// start two attempts.
    /// </summary>
    private Task StartAsync(AvailableExam? exam) => exam is null || IsBusy ? Task.CompletedTask : RunAsync(async () =>
    {
        var status = await _exams.StartAsync(exam.ExamId);
        await Shell.Current.GoToAsync($"exam?attemptId={status.AttemptId}");
    });

    /// <summary>Corre una llamada al servidor con IsBusy; su error se muestra en la página.</summary>
    private async Task RunAsync(Func<Task> work)
    {
        Message = null;
        IsBusy = true;
        try
        {
            await work();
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
