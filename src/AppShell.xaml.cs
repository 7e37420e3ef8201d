/*
 * Registers the exam, finished and result pages as Shell routes, so GoToAsync can push them by
 * name.
 */
using ELRANO.Client.Pages;

namespace ELRANO.Client;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
        Routing.RegisterRoute("exam", typeof(ExamPage));
        Routing.RegisterRoute("finished", typeof(FinishedPage));
        Routing.RegisterRoute("result", typeof(ResultPage));
    }
}
