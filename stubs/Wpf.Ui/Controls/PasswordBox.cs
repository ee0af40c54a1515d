// Stand-in for the WPF-UI library (Wpf.Ui): a TextBox that shows a bullet per character and keeps what was typed
// in Password, raising PasswordChanged on every change.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public class PasswordBox : TextBox
{
    public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
        nameof(Password), typeof(string), typeof(PasswordBox),
        new PropertyMetadata(string.Empty, (d, _) => ((PasswordBox)d).AlCambiarPassword()));

    public static readonly RoutedEvent PasswordChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(PasswordChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PasswordBox));

    private const char CaracterOculto = '•';

    // Set while the shown text is being replaced by bullets, so that change is not read as typing.
    private bool _enmascarando;

    public PasswordBox()
    {
        // Undo would bring back the text before it was masked.
        IsUndoEnabled = false;
    }

    public string Password
    {
        get => (string)GetValue(PasswordProperty) ?? string.Empty;
        set => SetValue(PasswordProperty, value ?? string.Empty);
    }

    public event RoutedEventHandler PasswordChanged
    {
        add => AddHandler(PasswordChangedEvent, value);
        remove => RemoveHandler(PasswordChangedEvent, value);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        if (!_enmascarando)
        {
            string texto = Text;
            string password = Password;
            foreach (TextChange cambio in e.Changes)
            {
                password = password.Remove(cambio.Offset, Math.Min(cambio.RemovedLength, password.Length - cambio.Offset))
                                   .Insert(cambio.Offset, texto.Substring(cambio.Offset, cambio.AddedLength));
            }
            // The same password again (a character typed over itself) raises no change, but still needs masking.
            if (password == Password)
                Enmascarar();
            else
                Password = password;
        }
        base.OnTextChanged(e);
    }

    private void AlCambiarPassword()
    {
        Enmascarar();
        RaiseEvent(new RoutedEventArgs(PasswordChangedEvent, this));
    }

    private void Enmascarar()
    {
        string mascara = new(CaracterOculto, Password.Length);
        if (Text != mascara)
        {
            int cursor = CaretIndex;
            _enmascarando = true;
            Text = mascara;
            _enmascarando = false;
            CaretIndex = Math.Min(cursor, mascara.Length);
        }
    }
}
