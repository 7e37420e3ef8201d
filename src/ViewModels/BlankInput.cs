using ELRANO.Client.Helpers;

namespace ELRANO.Client.ViewModels;

/// <summary>Un recuadro de un ejercicio de completar; avisa cada cambio para habilitar el envío.</summary>
public class BlankInput : ObservableObject
{
    private readonly Action _onChanged;
    private string _valor = string.Empty;

    public BlankInput(int numero, Action onChanged)
    {
        Numero = numero;
        _onChanged = onChanged;
    }

    public int Numero { get; }

    public string Valor
    {
        get => _valor;
        set
        {
            if (SetProperty(ref _valor, value)) _onChanged();
        }
    }
}
