/*
 * Builds the app's dependency container. One shared HttpClient points at the backend base address,
 * and the services are singletons that keep their state for the app's lifetime. View models and
 * pages are transient, so each resolution gets a fresh instance.
 */
using ELRANO.Client.Pages;
using ELRANO.Client.Services;
using ELRANO.Client.ViewModels;
using Plugin.Maui.Audio;

namespace ELRANO.Client;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // El backend se indica con la variable de entorno API_BASE_URL (con "/" final).
        var apiBaseUrl = Environment.GetEnvironmentVariable("API_BASE_URL") ?? "http://localhost:5080/";
        // Relative URIs resolve against BaseAddress, so a base path without its final slash would
        // lose its last segment.
        builder.Services.AddSingleton(new HttpClient { BaseAddress = new Uri(apiBaseUrl) });

        builder.Services.AddSingleton<SessionState>();
        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<AuthService>();
        builder.Services.AddSingleton<ExamService>();
        builder.Services.AddSingleton<ProctorService>();
        builder.Services.AddSingleton<AudioService>();
        // Current is typed IAudioManager, so this registers the shared static instance under that
        // interface.
        builder.Services.AddSingleton(AudioManager.Current);

        builder.Services.AddTransient<LoginViewModel>();
        builder.Services.AddTransient<ExamListViewModel>();
        builder.Services.AddTransient<ExamViewModel>();
        builder.Services.AddTransient<FinishedViewModel>();
        builder.Services.AddTransient<ResultViewModel>();

        builder.Services.AddTransient<LoginPage>();
        builder.Services.AddTransient<ExamListPage>();
        builder.Services.AddTransient<ExamPage>();
        builder.Services.AddTransient<FinishedPage>();
        builder.Services.AddTransient<ResultPage>();

        return builder.Build();
    }
}
