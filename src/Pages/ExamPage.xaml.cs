/*
 * Binds the exam screen to its view model and stops proctoring each time the page leaves view.
 */
using ELRANO.Client.ViewModels;

namespace ELRANO.Client.Pages;

public partial class ExamPage : ContentPage
{
    private readonly ExamViewModel _vm;

    public ExamPage(ExamViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _vm.StopProctoring();
    }
}
