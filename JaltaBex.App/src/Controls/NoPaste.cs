/*
 * Provides an attached flag that, when set to true on a TextBox, cancels every paste through the
 * DataObject pasting event. It also turns off dropping and swaps the context menu for a collapsed
 * one.
 */
using System.Windows;
using System.Windows.Controls;

namespace JaltaBex.App.Controls;

/// <summary>Bloqueia colar (e soltar conteúdo) em uma caixa de texto.</summary>
public static class NoPaste
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(NoPaste),
            new PropertyMetadata(false, OnChanged));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        // Removing the handler before adding it keeps it from being attached twice when the flag
        // is set again.
        DataObject.RemovePastingHandler(box, OnPasting);
        if (e.NewValue is not true) return;

        DataObject.AddPastingHandler(box, OnPasting);
        box.AllowDrop = false;
        box.ContextMenu = new ContextMenu { Visibility = Visibility.Collapsed };
    }

    private static void OnPasting(object sender, DataObjectPastingEventArgs e) => e.CancelCommand();
}
