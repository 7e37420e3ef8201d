namespace ELRANO.Client.Services;

/// <summary>
/// Surveillance légère pendant une épreuve : compte les pertes de focus
/// de l'application signalées par l'appelant et notifie chaque violation.
/// </summary>
public class ProctorService
{
    private readonly object _lock = new();
    private DateTime _lastReport = DateTime.MinValue;
    private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(2);

    public event Action<int>? ViolationDetected;

    public bool IsExamActive { get; private set; }
    public int ViolationCount { get; private set; }

    public void StartMonitoring()
    {
        lock (_lock)
        {
            IsExamActive = true;
            ViolationCount = 0;
        }
    }

    public void StopMonitoring()
    {
        lock (_lock)
        {
            IsExamActive = false;
        }
    }

    /// <summary>
    /// Signalé quand l'application perd le focus. Les signalements rapprochés
    /// (moins de deux secondes) sont ignorés.
    /// </summary>
    public void ReportAppLostFocus()
    {
        int count;
        lock (_lock)
        {
            if (!IsExamActive)
            {
                return;
            }

            var now = DateTime.UtcNow;
            // _lastReport starts at DateTime.MinValue, so the first report while active always
            // counts. A report counted at 10.0 s suppresses one at 11.5 s but not one at 12.0 s.
            if (now - _lastReport < Debounce)
            {
                return;
            }

            _lastReport = now;
            ViolationCount++;
            count = ViolationCount;
        }

        // The count is captured inside the lock and the event is raised outside it, so handlers
        // never run while the lock is held.
        ViolationDetected?.Invoke(count);
    }
}
