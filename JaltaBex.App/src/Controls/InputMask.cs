using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JaltaBex.Core;
using Calrevik.Wpf.Themes;

namespace JaltaBex.App.Controls;

/// <summary>Campos de dígitos que se formatam enquanto o usuário digita.</summary>
public static class InputMask
{
    /// <summary>
    /// Restringe a entrada a dígitos e aplica a máscara enquanto se digita.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.RegisterAttached("Kind", typeof(MaskKind?), typeof(InputMask),
            new PropertyMetadata(null, OnKindChanged));

    public static MaskKind? GetKind(DependencyObject d) => (MaskKind?)d.GetValue(KindProperty);
    public static void SetKind(DependencyObject d, MaskKind? value) => d.SetValue(KindProperty, value);

    /// <summary>Se o campo está com valor irregular.</summary>
    public static readonly DependencyProperty HasErrorProperty = FieldState.HasErrorProperty.AddOwner(typeof(InputMask));

    public static bool GetHasError(DependencyObject d) => (bool)d.GetValue(HasErrorProperty);
    private static void SetHasError(DependencyObject d, bool value) => d.SetValue(HasErrorProperty, value);

    /// <summary>A dica que estava no campo antes de a validação assumir a dica, para voltar quando o valor fica válido.</summary>
    private static readonly DependencyProperty OriginalToolTipProperty =
        DependencyProperty.RegisterAttached("OriginalToolTip", typeof(object), typeof(InputMask));

    private static readonly DependencyProperty FormattingProperty =
        DependencyProperty.RegisterAttached("Formatting", typeof(bool), typeof(InputMask), new PropertyMetadata(false));

    private static void OnKindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        // Handlers are always removed first so that setting Kind again does not attach them twice,
        // and setting it to null detaches them.
        box.PreviewTextInput -= OnPreviewTextInput;
        box.PreviewKeyDown -= OnPreviewKeyDown;
        box.TextChanged -= OnTextChanged;
        box.LostKeyboardFocus -= OnLostFocus;
        if (e.NewValue is not MaskKind kind) return;

        box.PreviewTextInput += OnPreviewTextInput;
        box.PreviewKeyDown += OnPreviewKeyDown;
        box.TextChanged += OnTextChanged;
        box.LostKeyboardFocus += OnLostFocus;
        // Só dígitos: sem composição de método de entrada.
        InputMethod.SetIsInputMethodEnabled(box, false);
        if (InputMasks.MaxDigits(kind) is int digits)
        {
            // The limit is the length of a fully formatted value, separators included, so all
            // digits still fit.
            box.MaxLength = InputMasks.Format(kind, new string('0', digits)).Length;
        }

        // Guarda a dica do campo para voltar quando o valor deixa de ser irregular.
        box.SetValue(OriginalToolTipProperty, box.ToolTip);
        Reformat(box, kind);
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var box = (TextBox)sender;
        if (GetKind(box) is not MaskKind kind) return;

        // A single composition can carry several characters, for example in typed text, so every
        // character is checked.
        if (e.Text.Any(c => !char.IsAsciiDigit(c)))
        {
            e.Handled = true;
            return;
        }

        // Confere o texto como ficaria depois da digitação e recusa o que a máscara não admite.
        var projected = box.Text
            .Remove(box.SelectionStart, box.SelectionLength)
            .Insert(box.SelectionStart, e.Text);
        // Only the digits of the projected text are judged, so separators already in the field do
        // not count.
        if (!InputMasks.IsPlausible(kind, InputMasks.Digits(projected)))
        {
            e.Handled = true;
        }
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var box = (TextBox)sender;
        if (e.Key == Key.Space) { e.Handled = true; return; } // espaço nunca é dígito

        // With a selection, the normal delete of the selected text is left as it is.
        if (box.SelectionLength > 0) return;
        // Apaga o dígito, não o separador: o cursor passa por cima dos caracteres da máscara.
        if (e.Key == Key.Back)
        {
            while (box.CaretIndex > 0 && !char.IsAsciiDigit(box.Text[box.CaretIndex - 1])) box.CaretIndex--;
        }
        else if (e.Key == Key.Delete)
        {
            while (box.CaretIndex < box.Text.Length && !char.IsAsciiDigit(box.Text[box.CaretIndex])) box.CaretIndex++;
        }
    }

    private static void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        var box = (TextBox)sender;
        if (GetKind(box) is not MaskKind kind) return;
        // Setting Text inside Reformat raises TextChanged again; the flag stops that from
        // reformatting a second time.
        if (!(bool)box.GetValue(FormattingProperty)) Reformat(box, kind);
    }

    private static void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var box = (TextBox)sender;
        if (GetKind(box) is MaskKind kind) UpdateError(box, kind, final: true);
    }

    private static void Reformat(TextBox box, MaskKind kind)
    {
        var current = box.Text ?? "";
        // Onde estava o cursor, em dígitos: assim ao reformatar o cursor não pula para o fim.
        var caretDigits = InputMasks.Digits(current[..Math.Min(box.CaretIndex, current.Length)]).Length;

        var formatted = InputMasks.Format(kind, InputMasks.Digits(current));
        if (formatted != current)
        {
            // The flag is cleared in finally so that one exception cannot leave the field stuck
            // without formatting.
            box.SetValue(FormattingProperty, true);
            try
            {
                box.Text = formatted;
                box.CaretIndex = InputMasks.CaretAfterDigits(formatted, caretDigits);
            }
            finally { box.SetValue(FormattingProperty, false); }
        }
        // A field without focus, for example one filled by binding, is judged as final right away.
        UpdateError(box, kind, final: !box.IsKeyboardFocused);
    }

    /// <summary>
    /// Só avisa de valor incompleto com o campo sendo deixado (<paramref name="final"/>): enquanto o
    /// usuário ainda digita, o valor pela metade não é erro.
    /// </summary>
    private static void UpdateError(TextBox box, MaskKind kind, bool final)
    {
        var error = InputMasks.Validate(kind, box.Text);
        // An incomplete value is recognised by the text of the message, so it depends on the
        // wording Validate returns.
        if (error is not null && !final && error.Contains("incompleta", StringComparison.Ordinal))
            error = null;

        SetHasError(box, error is not null);
        // A mensagem de erro é a dica; sem erro, volta a dica original do campo.
        box.ToolTip = error ?? box.GetValue(OriginalToolTipProperty);
    }
}
