using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using ELRANO.Client.Helpers;
using ELRANO.Client.Models;
using ELRANO.Client.Services;

namespace ELRANO.Client.ViewModels;

/// <summary>
/// Pantalla del examen. Recibe el id del intento por navegación y guía al
/// aspirante pregunta por pregunta hasta que el motor marque el examen como
/// finalizado.
/// </summary>
[QueryProperty(nameof(AttemptId), "attemptId")]
public class ExamViewModel : ObservableObject
{
    private readonly ExamService _exams;
    private readonly ProctorService _proctor;
    private readonly AudioService _audio;
    private bool _proctorStarted;
    private bool _handlingViolation;

    /// <summary>Imágenes del enunciado (fotos subidas por la institución), ya descargadas.</summary>
    public ObservableCollection<ImageSource> PromptImages { get; } = new();

    /// <summary>Cuenta regresiva del tiempo máximo de la SECCIÓN actual.</summary>
    private IDispatcherTimer? _sectionTimer;
    private int _segundosRestantes;

    // Modal de bienvenida (Figma "Bienvenida a sección", 1269:47340): se muestra al
    // entrar a una sección nueva, 10 s, antes de presentar sus ejercicios.
    private IDispatcherTimer? _welcomeTimer;
    private int _welcomeSegundos;
    private string? _lastSkillCode;
    private NextQuestion? _pendingQuestion;

    private int _attemptId;
    private int _questionNumber;
    private NextQuestion? _current;
    private string? _tiempoRestanteTexto;
    private bool _tiempoCritico;
    private bool _mostrarBienvenida;
    private string _bienvenidaTitulo = string.Empty;
    private string _bienvenidaDescripcion = string.Empty;

    public ExamViewModel(ExamService exams, ProctorService proctor, AudioService audio)
    {
        _exams = exams;
        _proctor = proctor;
        _audio = audio;
        SubmitCommand = new AsyncRelayCommand(SubmitAsync, CanSubmit);
        PlayAudioCommand = new AsyncRelayCommand(PlayAudioAsync, () => CanPlayAudio);
        StartRecordingCommand = new AsyncRelayCommand(StartRecordingAsync, () => CanStartRecording);
        StopRecordingCommand = new AsyncRelayCommand(StopRecordingAsync, () => CanStopRecording);
    }

    /// <summary>
    /// Inicia el proctoring (contador de salidas + avisos) la primera vez en que se
    /// presenta una pregunta. Intentarlo al arrancar la app podía disparar un "salida"
    /// espuria mientras otra pantalla seguía en primer plano (login → menú).
    /// </summary>
    private void EnsureProctoring()
    {
        if (_proctorStarted) return;
        _proctorStarted = true;
        _proctor.ViolationDetected += OnViolation;
        _proctor.StartMonitoring();
    }

    /// <summary>
    /// Llamado al salir de la pantalla del examen. Detiene también el monitoreo
    /// (en background): así volver a la app ya no cuenta como violación.
    /// </summary>
    public void StopProctoring()
    {
        // Cuenta regresiva, modal de bienvenida y audio: se detienen al salir.
        DetenerCuentaRegresiva();
        if (_welcomeTimer != null)
        {
            _welcomeTimer.Stop();
            _welcomeTimer.Tick -= OnWelcomeTick;
            _welcomeTimer = null;
        }
        _audio.StopPlayback();
        _ = _audio.CancelRecordingAsync();

        // Timers and audio are stopped even if monitoring never started. Only the monitoring part
        // depends on _proctorStarted.
        if (!_proctorStarted) return;
        _proctor.StopMonitoring();
        _proctor.ViolationDetected -= OnViolation;
        _proctorStarted = false;
    }

    /// <summary>
    /// 1.ª salida: solo aviso. Ya no se recupera el examen en progreso, así que
    /// a la 2.ª la app cancela el examen de forma definitiva (persistido en el
    /// servidor) y lleva a la pantalla de "Examen finalizado".
    /// </summary>
    private async void OnViolation(int count)
    {
        // A second ViolationDetected that arrives while the warning alert is still open, or while
        // the cancellation is in progress, is dropped. The guard is reset in the finally block, so
        // later exits are counted again.
        if (_handlingViolation) return;
        _handlingViolation = true;
        try
        {
            if (count == 1)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var page = Application.Current?.MainPage;
                    if (page is not null)
                        await page.DisplayAlert("⚠️ Advertencia",
                            "Saliste de la aplicación. No debes salir durante el examen.\n\n" +
                            "Si vuelves a salir, tu examen se cancelará automáticamente.",
                            "Entendido");
                });
            }
            else
            {
                // Salida reiterada → tu examen se cancela.
                await CancelForViolationAsync();
            }
        }
        finally
        {
            _handlingViolation = false;
        }
    }

    /// <summary>Cancela el examen por violación (proctoring) y lo refleja al servidor.</summary>
    private async Task CancelForViolationAsync()
    {
        // Monitoring stops before the server call. Returning to the app while the cancel request
        // is in flight then does not raise another violation.
        StopProctoring();
        try
        {
            // CancellationToken.None keeps the cancel request from being abandoned partway. The
            // finished screen is shown even if the server rejects it.
            await _exams.CancelAsync(AttemptId,
                "Salió de la aplicación durante el examen.", CancellationToken.None);
        }
        catch (ApiException)
        {
            // Aunque el servidor no confirme, la pantalla de finalizado se muestra igual.
        }

        // Navigation runs on the main thread because OnViolation may be raised from a background
        // monitoring callback.
        await MainThread.InvokeOnMainThreadAsync(() =>
            Shell.Current.GoToAsync("finished?estado=cancelado"));
    }

    public int AttemptId
    {
        get => _attemptId;
        set
        {
            // A load starts only when the id actually changes and is positive. Setting the same id
            // again, or 0, does not call the server.
            if (SetProperty(ref _attemptId, value) && value > 0)
                _ = LoadCurrentAsync();
        }
    }

    public int QuestionNumber
    {
        get => _questionNumber;
        set => SetProperty(ref _questionNumber, value);
    }

    public NextQuestion? Current
    {
        get => _current;
        private set
        {
            if (SetProperty(ref _current, value))
            {
                // These properties all derive from Current, so they are raised together whenever
                // the question changes.
                OnPropertyChanged(nameof(Enunciado));
                OnPropertyChanged(nameof(Pasaje));
                OnPropertyChanged(nameof(HasPasaje));
                OnPropertyChanged(nameof(SkillLevelLabel));
                OnPropertyChanged(nameof(IsOptionType));
                OnPropertyChanged(nameof(IsTextType));
                OnPropertyChanged(nameof(IsSpeaking));
                OnPropertyChanged(nameof(IsWriting));
                OnPropertyChanged(nameof(HasAudio));
                OnPropertyChanged(nameof(InstruccionTipo));
                OnPropertyChanged(nameof(HasInstruccionTipo));
                // The blanks are rebuilt after the type flags change, because ConfigurarRespuesta
                // reads IsTextType and IsWriting.
                ConfigurarRespuesta();
                RaiseContadorPalabras();
            }
        }
    }

    public bool HasImages => PromptImages.Count > 0;

    /// <summary>Descarga las imágenes del enunciado y las muestra (si las hay).</summary>
    private async Task LoadPromptImagesAsync(NextQuestion q)
    {
        // Old images are cleared before the download starts, so the previous question's pictures
        // are never shown with the new prompt.
        PromptImages.Clear();
        OnPropertyChanged(nameof(HasImages));
        if (q.ImageUrls == null || q.ImageUrls.Count == 0) return;
        foreach (string url in q.ImageUrls)
        {
            try
            {
                byte[] bytes = await _exams.GetImageBytesAsync(url);
                // The factory creates a new stream on every call, so the image can be decoded more
                // than once from the captured bytes.
                PromptImages.Add(ImageSource.FromStream(() => new MemoryStream(bytes)));
            }
            catch
            {
                // Si una imagen no carga, se omite (el enunciado sigue siendo legible).
            }
        }
        OnPropertyChanged(nameof(HasImages));
    }

    public string? TiempoRestanteTexto
    {
        get => _tiempoRestanteTexto;
        private set { if (SetProperty(ref _tiempoRestanteTexto, value)) OnPropertyChanged(nameof(HasTiempoRestante)); }
    }

    public bool HasTiempoRestante => !string.IsNullOrEmpty(TiempoRestanteTexto);

    public bool TiempoCritico
    {
        get => _tiempoCritico;
        private set => SetProperty(ref _tiempoCritico, value);
    }

    /// <summary>Nombre de la sección actual (banner "Sección: Reading", Figma 950:24540).</summary>
    public string SeccionNombre => Current?.SeccionNombre ?? string.Empty;

    /// <summary>
    /// Arranca la cuenta regresiva del tiempo máximo de la SECCIÓN actual. Al llegar
    /// a cero se envía la respuesta automáticamente.
    /// </summary>
    private void IniciarCuentaRegresiva(int? segundos)
    {
        DetenerCuentaRegresiva();
        // A null or non-positive limit hides the countdown (HasTiempoRestante becomes false) and
        // clears the critical flag.
        if (segundos is null or <= 0)
        {
            TiempoRestanteTexto = null;
            TiempoCritico = false;
            return;
        }
        _segundosRestantes = segundos.Value;
        ActualizarTextoTiempo();

        var dispatcher = Application.Current?.Dispatcher;
        // Without a dispatcher, the starting time is displayed but never counts down.
        if (dispatcher is null) return;
        _sectionTimer = dispatcher.CreateTimer();
        _sectionTimer.Interval = TimeSpan.FromSeconds(1);
        _sectionTimer.Tick += OnSectionTick;
        _sectionTimer.Start();
    }

    private void OnSectionTick(object? sender, EventArgs e)
    {
        _segundosRestantes--;
        // With 1 s left, the next tick takes the count to 0 and auto-submits. The timer is stopped
        // first, so only one automatic submit is fired.
        if (_segundosRestantes <= 0)
        {
            DetenerCuentaRegresiva();
            TiempoRestanteTexto = "00:00";
            // Se acabó el tiempo: se envía lo que haya y el examen avanza
            // a la siguiente pregunta o termina.
            _ = EnviarAsync();
            return;
        }
        ActualizarTextoTiempo();
    }

    private void ActualizarTextoTiempo()
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, _segundosRestantes));
        // For example, 3725 s shows "1:02:05" and 125 s shows "02:05".
        TiempoRestanteTexto = t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
        // This becomes true from 10 s down, so the last ten ticks are flagged.
        TiempoCritico = _segundosRestantes <= 10; // parpadeo de alerta en los últimos 10 s (Figma 951:24864)
    }

    private void DetenerCuentaRegresiva()
    {
        if (_sectionTimer == null) return;
        _sectionTimer.Stop();
        _sectionTimer.Tick -= OnSectionTick;
        _sectionTimer = null;
    }

    // ---------- Tiempo POR PREGUNTA ----------
    // Cronómetro invisible: mide cuánto tarda el aspirante en cada pregunta y se
    // manda en cada respuesta (TimeSpent).
    private readonly System.Diagnostics.Stopwatch _questionTimer = new();

    /// <summary>Pone en cero e inicia el cronómetro de la pregunta mostrada y la
    /// cuenta regresiva VISIBLE con su tiempo máximo (0 = sin tiempo).</summary>
    private void IniciarTiempoPregunta(NextQuestion q)
    {
        _questionTimer.Reset();
        _questionTimer.Start();
        IniciarCuentaRegresiva(q.TiempoEsperadoSeg);
    }

    // ---------- Modal de bienvenida por sección (10 s) ----------

    public bool MostrarBienvenidaOverlay
    {
        get => _mostrarBienvenida;
        private set => SetProperty(ref _mostrarBienvenida, value);
    }

    public string BienvenidaTitulo
    {
        get => _bienvenidaTitulo;
        private set => SetProperty(ref _bienvenidaTitulo, value);
    }

    public string BienvenidaDescripcion
    {
        get => _bienvenidaDescripcion;
        private set => SetProperty(ref _bienvenidaDescripcion, value);
    }

    public string BienvenidaCuenta => $"Comienza en {Math.Max(0, _welcomeSegundos)} s…";

    private static string DescripcionSeccion(string? skillCode) => skillCode switch
    {
        "use_of_english" => "Ejercicios de gramática y vocabulario. Elige o escribe la respuesta correcta en cada uno.",
        "reading" => "Vas a leer textos y responder preguntas sobre ellos. Puedes releer el texto cuando quieras.",
        "listening" => "Vas a escuchar audios y responder. Cada audio se puede reproducir un número limitado de veces, así que presta atención.",
        "writing" => "Vas a redactar textos. Lee bien la consigna y respeta la extensión que se te pide (el contador de palabras te guía).",
        "speaking" => "Vas a responder hablando. Graba tu respuesta, revísala y detén la grabación antes de continuar.",
        _ => "Sigue las instrucciones de cada ejercicio.",
    };

    /// <summary>Abre el modal de bienvenida (10 s) y deja la pregunta pendiente:
    /// el cronómtro por pregunta arranca cuando se cierra el modal.</summary>
    private void MostrarBienvenida(NextQuestion q)
    {
        DetenerCuentaRegresiva();
        // The section countdown is stopped while the modal is open, so the welcome seconds are not
        // charged to the section.
        _pendingQuestion = q;
        BienvenidaTitulo = Pretty(q.SkillCode);
        BienvenidaDescripcion = DescripcionSeccion(q.SkillCode);
        _welcomeSegundos = 10;
        OnPropertyChanged(nameof(BienvenidaCuenta));
        MostrarBienvenidaOverlay = true;

        var dispatcher = Application.Current?.Dispatcher;
        // With no dispatcher, the modal closes immediately, so the pending question still gets its
        // timers started.
        if (dispatcher == null) { CerrarBienvenida(); return; }
        _welcomeTimer = dispatcher.CreateTimer();
        _welcomeTimer.Interval = TimeSpan.FromSeconds(1);
        _welcomeTimer.Tick += OnWelcomeTick;
        _welcomeTimer.Start();
    }

    private void OnWelcomeTick(object? sender, EventArgs e)
    {
        _welcomeSegundos--;
        if (_welcomeSegundos <= 0) { CerrarBienvenida(); return; }
        OnPropertyChanged(nameof(BienvenidaCuenta));
    }

    /// <summary>Cierra el modal al agotarse la cuenta y arranca el
    /// cronómtro por pregunta de la pregunta pendiente.</summary>
    private void CerrarBienvenida()
    {
        if (_welcomeTimer != null)
        {
            _welcomeTimer.Stop();
            _welcomeTimer.Tick -= OnWelcomeTick;
            _welcomeTimer = null;
        }
        MostrarBienvenidaOverlay = false;
        // The pending question is cleared before its timers start, so a second close cannot start
        // them twice.
        NextQuestion? p = _pendingQuestion;
        if (p != null)
        {
            _pendingQuestion = null;
            IniciarTiempoPregunta(p);
        }
    }

    public string Enunciado => Current?.Enunciado ?? string.Empty;

    public string? Pasaje => Current?.Pasaje;

    public bool HasPasaje => !string.IsNullOrWhiteSpace(Current?.Pasaje);

    public string SkillLevelLabel => Current is null ? string.Empty : Pretty(Current.SkillCode);

    public bool IsOptionType => Current?.Tipo
        is "multiple_choice" or "reading_comprehension" or "listening_comprehension";

    public bool IsTextType => Current?.Tipo
        is "short_answer" or "fill_blank" or "writing";

    public bool IsSpeaking => Current?.Tipo == "speaking";

    // ---------- Ejercicios de completar (fill_blank) ----------
    // El enunciado trae los espacios como "_" (muchos guiones) en el lugar exacto de
    // cada espacio. Se muestran como RECUADROS inline en vez de las
    // líneas de guiones: un campo por cada grupo de guiones, con el texto a los lados
    // (Blanks, armado por FillBlankText en el XAML). El cliente los manda separados
    // por espacio en la respuesta.

    /// <summary>Hay espacios a completar (el enunciado trae recuadros).</summary>
    public bool UsaRecuadros { get; private set; }

    /// <summary>
    /// Si la pregunta de completar no trae guiones en el enunciado (caso anterior a los
    /// recuadros), muestra un único editor como si fuera respuesta corta.
    /// </summary>
    public bool UsaEditorTexto => IsTextType && !UsaRecuadros;

    public ObservableCollection<BlankInput> Blanks { get; } = new();

    private void ConfigurarRespuesta()
    {
        Blanks.Clear();
        int count = 0;
        // Writing is excluded, so an essay always uses the free editor even if its prompt contains
        // underscores.
        if (IsTextType && !IsWriting && Current != null)
        {
            // Cada grupo de guiones marca un espacio.
            count = System.Text.RegularExpressions.Regex.Matches(
                Current.Enunciado ?? string.Empty, @"_{2,}").Count;
        }
        for (int i = 1; i <= count; i++)
        {
            Blanks.Add(new BlankInput(i, () =>
                (SubmitCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged()));
        }
        UsaRecuadros = count >= 1;
        OnPropertyChanged(nameof(UsaRecuadros));
        OnPropertyChanged(nameof(UsaEditorTexto));
        OnPropertyChanged(nameof(HasBlanks));
    }

    public bool HasBlanks => Blanks.Count > 0;

    /// <summary>Texto de la respuesta: los recuadros unidos en orden, o el editor libre.</summary>
    private string RespuestaTexto() =>
        UsaRecuadros
            ? string.Join(" ", Blanks.Select(b => b.Valor.Trim())).Trim()
            : AnswerText.Trim();

    /// <summary>
    /// Instrucción neutral por tipo de ejercicio para el aspirante.
    /// </summary>
    public string InstruccionTipo => Current?.Tipo switch
    {
        "listening_comprehension" => "Escucha el audio (puedes repetirlo un número limitado de veces) y elige la opción correcta.",
        "multiple_choice" or "reading_comprehension" => "Lee con atención y elige la opción correcta. Solo una es válida.",
        "writing" => "Redacta tu respuesta en el recuadro. Respeta la extensión indicada; el contador te ayuda.",
        "short_answer" or "fill_blank" => "Escribe tu respuesta en el recuadro. Cuida la ortografía.",
        "speaking" => "Cuando estés listo, graba tu respuesta hablada. Detén la grabación antes de continuar.",
        _ => string.Empty
    };

    public bool HasInstruccionTipo => !string.IsNullOrEmpty(InstruccionTipo);

    private NextOption? _selectedOption;
    public NextOption? SelectedOption
    {
        get => _selectedOption;
        private set
        {
            if (SetProperty(ref _selectedOption, value))
                (SubmitCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    private ICommand? _selectOptionCommand;
    public ICommand SelectOptionCommand =>
        _selectOptionCommand ??= new Command<OptionItem>(SelectOption);

    private void SelectOption(OptionItem? item)
    {
        if (item == null) return;
        // Selection is single-choice: only the tapped instance, compared by reference, stays
        // selected.
        foreach (OptionItem o in Options)
            o.IsSelected = ReferenceEquals(o, item);
        SelectedOption = item.Source;
    }

    private string _answerText = string.Empty;
    /// <summary>
    /// Respuesta del aspirante en ejercicios de texto. En un ejercicio de COMPLETAR
    /// cada espacio trae su propio recuadro embebido (BlankInput), así que
    /// NO se usa este editor; se reunen con espacios al momento de enviar.
    /// </summary>
    public string AnswerText
    {
        get => _answerText;
        set
        {
            if (SetProperty(ref _answerText, value))
            {
                (SubmitCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                RaiseContadorPalabras();
            }
        }
    }

    /// <summary>Redacción (Figma 868:21898): el editor ocupa todo y hay contador de palabras.</summary>
    public bool IsWriting => Current?.Tipo == "writing";

    /// <summary>Cuenta palabras reales (texto que contiene al menos una letra o número).</summary>
    public static int ContarPalabras(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return 0;
        int n = 0;
        // A null separator array splits on any whitespace. Tokens with no letter or digit are
        // ignored, so "— hello 42 !" counts 2 words.
        foreach (string w in texto.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries))
        {
            for (int i = 0; i < w.Length; i++)
            {
                if (char.IsLetterOrDigit(w[i])) { n++; break; }
            }
        }
        return n;
    }

    public int ConteoPalabras => ContarPalabras(AnswerText);

    private int? RangoMax => Current?.RangoPalabrasMax;
    private int? RangoMin => Current?.RangoPalabrasMin;

    /// <summary>True si excedió el rango superior (solo avisa; no bloquea el envío).</summary>
    public bool PalabrasExcedidas => RangoMax is { } max && ConteoPalabras > max;

    /// <summary>"0 / 140–200 palabras" (rango explícito) o "30 / 80 palabras".</summary>
    public string ContadorPalabrasTexto
    {
        get
        {
            int n = ConteoPalabras;
            string unidad = n == 1 ? "palabra" : "palabras";
            // With min 140 and max 200 and 0 words, this reads "0 / 140–200 palabras". With only a
            // max of 80 and 30 words, it reads "30 / 80 palabras".
            if (RangoMin is { } min && RangoMax is { } max)
                return $"{n} / {min}–{max} {unidad}";
            if (RangoMax is { } x)
                return $"{n} / {x} {unidad}";
            return $"{n} {unidad}";
        }
    }

    private void RaiseContadorPalabras()
    {
        OnPropertyChanged(nameof(IsWriting));
        OnPropertyChanged(nameof(ConteoPalabras));
        OnPropertyChanged(nameof(PalabrasExcedidas));
        OnPropertyChanged(nameof(ContadorPalabrasTexto));
    }

    public ObservableCollection<OptionItem> Options { get; } = new();

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsNotBusy));
                (SubmitCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                // Busy changes whether audio and recording are allowed, so their button states are
                // refreshed here.
                RaiseAudioState();
                RaiseRecordingState();
            }
        }
    }

    public bool IsNotBusy => !IsBusy;

    private string? _message;
    public string? Message
    {
        get => _message;
        set { if (SetProperty(ref _message, value)) OnPropertyChanged(nameof(HasMessage)); }
    }

    public bool HasMessage => !string.IsNullOrEmpty(Message);

    public ICommand SubmitCommand { get; }

    public ICommand PlayAudioCommand { get; }

    /// <summary>Comprensión auditiva: hay audio de la consigna.</summary>
    public bool HasAudio => !string.IsNullOrEmpty(Current?.AudioUrl);

    private int _reproduccionesUsadas;
    private bool _isPlayingAudio;

    private int MaxReproducciones => Current?.MaxReproducciones ?? 0;

    /// <summary>
    /// The value is clamped at 0. With no MaxReproducciones, the audio cannot be played at all.
    /// </summary>
    public int ReproduccionesRestantes => Math.Max(0, MaxReproducciones - _reproduccionesUsadas);

    public bool CanPlayAudio => HasAudio && !IsBusy && !_isPlayingAudio && ReproduccionesRestantes > 0;

    public string AudioButtonText => _isPlayingAudio
        ? "Reproduciendo…"
        : $"▶ Reproducir audio ({ReproduccionesRestantes} restante{(ReproduccionesRestantes == 1 ? "" : "s")})";

    private async Task PlayAudioAsync()
    {
        string? url = Current?.AudioUrl;
        // This guards against repeated taps, since the command may still be enabled during the
        // await.
        if (url == null || _isPlayingAudio || ReproduccionesRestantes <= 0) return;
        Message = null;
        _isPlayingAudio = true;
        RaiseAudioState();
        try
        {
            await _audio.PlayFromApiAsync(url, OnPlaybackEnded);
            // A play is counted only after playback started without an exception. A failed attempt
            // does not use up a replay.
            _reproduccionesUsadas++;
            RaiseAudioState();
        }
        catch (ApiException ex)
        {
            Message = ex.Message;
            _isPlayingAudio = false;
            RaiseAudioState();
        }
        catch (Exception)
        {
            Message = "No se pudo reproducir el audio. Intenta de nuevo.";
            _isPlayingAudio = false;
            RaiseAudioState();
        }
    }

    /// <summary>El audio terminó de sonar (viene de otro hilo) → habilita el botón.</summary>
    private void OnPlaybackEnded(object? sender, EventArgs e) =>
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _isPlayingAudio = false;
            RaiseAudioState();
        });

    private void RaiseAudioState()
    {
        OnPropertyChanged(nameof(HasAudio));
        OnPropertyChanged(nameof(ReproduccionesRestantes));
        OnPropertyChanged(nameof(CanPlayAudio));
        OnPropertyChanged(nameof(AudioButtonText));
        (PlayAudioCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    // ---------- Prueba hablada (grabación del aspirante) ----------

    public ICommand StartRecordingCommand { get; }
    public ICommand StopRecordingCommand { get; }

    /// <summary>Grabando en este momento (Figma 1245:4520 "grabando").</summary>
    private bool _isRecording;
    public bool IsRecording
    {
        get => _isRecording;
        private set
        {
            if (SetProperty(ref _isRecording, value))
                RaiseRecordingState();
        }
    }

    /// <summary>Ya hay una grabación tomada (habilita el envío y muestra su aviso).</summary>
    private bool _hasRecording;
    public bool HasRecording
    {
        get => _hasRecording;
        private set
        {
            if (SetProperty(ref _hasRecording, value))
                RaiseRecordingState();
        }
    }

    public bool CanStartRecording => IsSpeaking && !IsRecording && !IsBusy;
    public bool CanStopRecording => IsSpeaking && IsRecording && !IsBusy;

    public string RecordingStatusText => IsRecording ? "● Grabando…"
        : HasRecording ? "✓ Grabación lista" : "Sin grabación";

    private async Task StartRecordingAsync()
    {
        Message = null;
        try
        {
            await _audio.StartRecordingAsync();
            // The start time is recorded only after the recorder has actually started.
            _recordingStartedAt = DateTime.UtcNow;
            IsRecording = true;
        }
        catch (Exception)
        {
            IsRecording = false;
            // El fallo más probable es el permiso de micrófono de Windows.
            Message = "No se pudo iniciar la grabación. Revisa el permiso de micrófono de Windows.";
        }
    }

    private async Task StopRecordingAsync()
    {
        try
        {
            _recordingPath = await _audio.StopRecordingAsync();
            // The length is rounded down but never below 1 s: a 0.4 s take is reported as 1.
            _recordingSeconds = Math.Max(1, (int)(DateTime.UtcNow - _recordingStartedAt).TotalSeconds);
            IsRecording = false;
            // Micrófono mudo: archivo casi vacío, sin muestras.
            long size = !string.IsNullOrEmpty(_recordingPath) && File.Exists(_recordingPath)
                ? new FileInfo(_recordingPath).Length : 0;
            // A file of 2048 bytes or less counts as no recording, which keeps Submit disabled.
            HasRecording = size > 2048;
            if (!HasRecording)
                Message = "No se captó audio (¿micrófono en silencio?). Presiona «Grabar» e intenta de nuevo.";
        }
        catch (Exception)
        {
            IsRecording = false;
            Message = "No se pudo detener la grabación. Intenta de nuevo.";
        }
    }

    // ---------- Grabación en curso ----------

    private string? _recordingPath;
    private DateTime _recordingStartedAt;
    private int _recordingSeconds;

    private void RaiseRecordingState()
    {
        OnPropertyChanged(nameof(CanStartRecording));
        OnPropertyChanged(nameof(CanStopRecording));
        OnPropertyChanged(nameof(RecordingStatusText));
        (StartRecordingCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (StopRecordingCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (SubmitCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private bool CanSubmit()
    {
        if (IsBusy || Current is null) return false;
        if (IsOptionType) return SelectedOption is not null;
        if (IsTextType)
        {
            // Recuadros: cada espacio debe estar lleno. Sin recuadros (completar sin
            // guiones en el enunciado): basta con el editor no vacío.
            if (!UsaRecuadros) return !string.IsNullOrWhiteSpace(AnswerText);
            // Every blank must be non-blank. Whitespace-only values do not count as filled.
            return Blanks.Count > 0 && Blanks.All(b => !string.IsNullOrWhiteSpace(b.Valor));
        }
        // A speaking answer needs a stopped recording. Any other type falls through to false.
        return IsSpeaking && HasRecording && !IsRecording;
    }

    private async Task LoadCurrentAsync()
    {
        Message = null;
        IsBusy = true;
        try
        {
            var status = await _exams.GetNextAsync(AttemptId);
            await ApplyStatusAsync(status);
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

    private async Task SubmitAsync()
    {
        if (Current == null) return;
        if (IsRecording) return; // termina la grabación primero (Figma 1245:4520)

        // Avisa antes de enviar que escribió de menos. No es un tope duro (bloqueo):
        // si no confirma, se queda editando.
        if (IsWriting && RangoMin is { } min && ConteoPalabras < min)
        {
            var pregunta = Current;
            var page = Application.Current?.MainPage;
            bool cont = page is null || await page.DisplayAlert("Texto corto",
                $"Tu texto tiene {ConteoPalabras} palabra(s) y se esperan al menos {min}. " +
                "Al continuar no podrás volver a esta pregunta.\n\n¿Enviar de todos modos?",
                "Enviar", "Seguir escribiendo");
            // Mientras el aviso estaba abierto la cuenta regresiva pudo enviarla y pasar a otra.
            if (!cont || Current != pregunta) return;
        }

        await EnviarAsync();
    }

    /// <summary>
    /// Registra la respuesta y avanza a la siguiente pregunta. Sin validaciones de
    /// salida: es lo que llama el SubmitCommand (botón Siguiente) y también lo que
    /// dispara la cuenta regresiva cuando se le acaba el tiempo a la sección.
    /// </summary>
    private async Task EnviarAsync()
    {
        if (Current == null || IsBusy) return; // la cuenta regresiva no reenvía lo que ya va en camino
        if (IsRecording) return; // termina la grabación primero
        _questionTimer.Stop();
        // Elapsed time is truncated to whole seconds: 59.9 s is sent as 59.
        int segundos = (int)_questionTimer.Elapsed.TotalSeconds; // tiempo atado a CADA pregunta
        Message = null;
        IsBusy = true;
        try
        {
            AttemptStatus status;
            if (IsSpeaking)
            {
                if (string.IsNullOrEmpty(_recordingPath) || !File.Exists(_recordingPath))
                {
                    Message = "Graba tu respuesta antes de continuar.";
                    // Start without Reset resumes the stopwatch, so the retry reports the total
                    // time spent on this question.
                    _questionTimer.Start(); // sigue corriendo mientras no envíe
                    return;
                }
                _audio.StopPlayback();
                // Duración de la grabación; si no se midió usa el cronómetro de la
                // pregunta. Viaja como TimeSpent.
                int segAudio = _recordingSeconds > 0 ? _recordingSeconds : segundos;
                status = await _exams.SubmitAudioAnswerAsync(
                    AttemptId, Current.QuestionId, _recordingPath, segAudio);
            }
            else
            {
                // En los tipos de opción se manda la opción seleccionada.
                var request = new SubmitAnswerRequest(
                    Current.QuestionId,
                    IsOptionType ? SelectedOption?.Id : null, // null si no hay selección (cronómetro)
                    IsTextType ? RespuestaTexto() : null,
                    segundos);
                status = await _exams.SubmitAnswerAsync(AttemptId, request);
            }
            await ApplyStatusAsync(status);
        }
        catch (ApiException ex)
        {
            Message = ex.Message;
            // The stopwatch resumes without a reset, so failed attempts are not subtracted from
            // TimeSpent.
            _questionTimer.Start(); // falló: sigue midiendo para el reintento
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ApplyStatusAsync(AttemptStatus status)
    {
        // A finished attempt and a missing next question are treated the same way: both go to the
        // completed screen.
        if (status.Finalizado || status.Siguiente is null)
        {
            DetenerCuentaRegresiva();
            StopProctoring();
            await Shell.Current.GoToAsync("finished?estado=completado");
            return;
        }

        // Proctoring starts only once a question is about to be shown. EnsureProctoring is
        // idempotent, so calling it on every question subscribes only once.
        EnsureProctoring();
        Current = status.Siguiente;
        OnPropertyChanged(nameof(SeccionNombre));
        Options.Clear();
        foreach (var o in status.Siguiente.Opciones)
            Options.Add(new OptionItem(o, Options.Count)); // orden inicial = orden del server
        SelectedOption = null;
        AnswerText = string.Empty;
        QuestionNumber++;
        _audio.StopPlayback();
        // Any recording still in progress is discarded before the recording fields are cleared, so
        // it cannot be sent as the answer to the next question.
        await _audio.CancelRecordingAsync();
        _reproduccionesUsadas = 0;
        _isPlayingAudio = false;
        _recordingPath = null;
        _recordingSeconds = 0;
        IsRecording = false;
        HasRecording = false;
        RaiseAudioState();
        RaiseRecordingState();
        await LoadPromptImagesAsync(status.Siguiente); // imágenes del enunciado (si las hay)
        (SubmitCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();

        // Cambio de sección ⇒ sale el modal de bienvenida (10 s) y el cronómtro
        // por pregunta arranca al cerrarse (IniciarTiempoPregunta vía CerrarBienvenida).
        // Dentro de la misma sección ⇒ el cronómtro arranca de una vez.
        bool nuevaSeccion = !string.Equals(_lastSkillCode, status.Siguiente.SkillCode, StringComparison.Ordinal);
        _lastSkillCode = status.Siguiente.SkillCode;
        if (nuevaSeccion)
            MostrarBienvenida(status.Siguiente);
        else
            IniciarTiempoPregunta(status.Siguiente);
    }

    private static string Pretty(string? skillCode) => skillCode switch
    {
        "reading" => "Reading",
        "listening" => "Listening",
        "use_of_english" => "Use of English",
        "writing" => "Writing",
        "speaking" => "Speaking",
        _ => skillCode!
    };
}
