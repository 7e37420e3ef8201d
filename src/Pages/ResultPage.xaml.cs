/*
 * Page code-behind that shows a view model supplied through its constructor.
 */
using ELRANO.Client.ViewModels;

namespace ELRANO.Client.Pages;

public partial class ResultPage : ContentPage
{
    public ResultPage(ResultViewModel vm)
    {
        InitializeComponent();
        // Bindings declared in the page's XAML resolve against this view model.
        BindingContext = vm;
    }
}
