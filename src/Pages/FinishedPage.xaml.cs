/*
 * Loads the page's XAML layout, then binds it to the given view model.
 */
using ELRANO.Client.ViewModels;


namespace ELRANO.Client.Pages;

public partial class FinishedPage : ContentPage
{
    public FinishedPage(FinishedViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

}
