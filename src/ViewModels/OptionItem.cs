/*
 * Wraps one multiple-choice option for binding, exposing its text, a selection flag and a display
 * letter.
 */
using ELRANO.Client.Helpers;
using ELRANO.Client.Models;

namespace ELRANO.Client.ViewModels;

/// <summary>Opción de selección múltiple (true/false por opción).</summary>
public class OptionItem : ObservableObject
{
    private bool _isSelected;

    public OptionItem(NextOption source, int indice = 0)
    {
        Source = source;
        // Index 0 gives "A" and 25 gives "Z"; a negative index, or 26 and above, gets a bullet
        // instead.
        Letra = indice >= 0 && indice < 26 ? ((char)('A' + indice)).ToString() : "•";
    }

    public NextOption Source { get; }
    public string Texto => Source.Texto;
    public string Letra { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
