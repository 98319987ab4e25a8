/*
 * A checkbox for one permission while a profile is being edited. A change to IsChecked from the UI
 * calls the owner back through the changed delegate. Set lets the owner change the mark without
 * that callback.
 */
using JaltaBex.Core.Access;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JaltaBex.App.ViewModels;

/// <summary>Uma permissão marcável na edição de um perfil.</summary>
public partial class PermissionToggle : ObservableObject
{
    private readonly Action<PermissionToggle> _changed;

    [ObservableProperty] private bool _isChecked;

    /// <summary>
    /// True only while Set runs, so OnIsCheckedChanged skips the callback for that one assignment.
    /// </summary>
    private bool _silent;

    public PermissionToggle(PermissionInfo info, bool isChecked, Action<PermissionToggle> changed)
    {
        _changed = changed;
        Info = info;
        // Writing the backing field directly skips the generated setter, so building a toggle
        // raises neither PropertyChanged nor the callback.
        _isChecked = isChecked;
    }

    public PermissionInfo Info { get; }
    public string Label => Info.Label;
    public bool IsView => Info.IsView;

    /// <summary>Muda a marcação sem avisar quem acompanha as mudanças.</summary>
    public void Set(bool value)
    {
        _silent = true;
        IsChecked = value;
        _silent = false;
    }

    /// <summary>
    /// The generated setter calls this only when the value really changes, so setting the same
    /// value again reports nothing.
    /// </summary>
    partial void OnIsCheckedChanged(bool value)
    {
        if (!_silent)
            _changed(this);
    }
}
