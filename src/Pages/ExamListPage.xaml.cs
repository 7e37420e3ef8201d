using ELRANO.Client.ViewModels;

namespace ELRANO.Client.Pages;

public partial class ExamListPage : ContentPage
{
    private readonly ExamListViewModel _vm;

    public ExamListPage(ExamListViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    // Se recarga cada vez que la lista vuelve a mostrarse (p. ej. al terminar un examen).
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.LoadAsync();
    }
}
