using System.Windows;
using Calrevik.Wpf.Themes;
using JaltaBex.Data;
using Microsoft.Extensions.Logging;

namespace JaltaBex.App;

/// <summary>Maintains independent themes per user. When there is login, the theme switches when switching the user; when there is no login, preference is global.</summary>
public sealed class UserThemeService
{
    private readonly ThemeManager _themes;
    private readonly AccessSessionManager _sessions;
    private readonly AccessService _access;
    private readonly ILogger<UserThemeService> _log;
    /// <summary>
    /// User whose stored theme is currently applied; null when none is, so the next session change
    /// for any account reloads its theme.
    /// </summary>
    private int? _appliedUser;
    /// <summary>
    /// LoginRequired as of the last handled change; comparing with it detects login being switched
    /// on or off.
    /// </summary>
    private bool _wasRequired;
    /// <summary>
    /// Set when login has just been switched on and cleared after the first account is handled, so
    /// only that account inherits the pre-login theme.
    /// </summary>
    private bool _justEnabled;

    public UserThemeService(ThemeManager themes, AccessSessionManager sessions, AccessService access, ILogger<UserThemeService> log)
    {
        _themes = themes;
        _sessions = sessions;
        _access = access;
        _log = log;
    }

    /// <summary>The theme to apply at startup, before the session is reestablished: the last one of the manual session, or (with login) the last one used by the login screen.</summary>
    public ThemeChoice StartupChoice()
    {
        var preferences = UiPreferences.Load();
        return ThemeManager.ParseChoice(
            _sessions.LoginRequired ? preferences.LastLoginTheme ?? preferences.Theme : preferences.Theme);
    }

    public void Start()
    {
        _wasRequired = _sessions.LoginRequired;
        // Session changes can arrive off the UI thread, so handling is marshalled to the
        // dispatcher; the task is discarded and errors are logged inside the handler.
        _sessions.Changed += (_, _) => _ = Application.Current?.Dispatcher.InvokeAsync(OnSessionChangedAsync);
    }

    /// <summary>Saves the theme chosen by the user — to the active account (with login) or globally.</summary>
    public async Task SaveChoiceAsync(ThemeChoice choice)
    {
        var theme = choice.ToString();
        // Unrestricted sessions and the no-login mode share the global preference rather than an
        // account record.
        if (_sessions.LoginRequired && _sessions.Current is { IsUnrestricted: false } session)
        {
            await _access.SetUserThemeAsync(session.UserId, theme);
            // Also remembered locally so the login screen can start with this theme on the next
            // launch.
            UiPreferences.Update(p => p.LastLoginTheme = theme);
        }
        else
        {
            UiPreferences.Update(p => p.Theme = theme);
        }
    }

    private async Task OnSessionChangedAsync()
    {
        try
        {
            if (!_sessions.LoginRequired)
            {
                // Restore the global theme only on the transition from login to no login, not on
                // every change while login stays off.
                if (_wasRequired)
                {
                    _themes.SetChoice(ThemeManager.ParseChoice(UiPreferences.Load().Theme));
                }

                _appliedUser = null;
                _justEnabled = false;
            }
            else
            {
                if (!_wasRequired)
                {
                    // Just enabled: the app theme was the public one, without login
                    _justEnabled = true;
                }

                // Skip reloading when the same user is already applied, which keeps a user's later
                // theme changes from being overwritten.
                if (_sessions.Current is { IsUnrestricted: false } session && session.UserId != _appliedUser)
                {
                    var theme = await _access.GetUserThemeAsync(session.UserId);
                    // A stored theme takes precedence; the current theme is copied only to an
                    // account without one.
                    if (theme is null && _justEnabled)
                    {
                        // The account used before login gets the current theme
                        theme = _themes.Choice.ToString();
                        await _access.SetUserThemeAsync(session.UserId, theme);
                    }

                    _justEnabled = false;
                    _appliedUser = session.UserId;
                    var choice = ThemeManager.ParseChoice(theme);
                    _themes.SetChoice(choice);
                    UiPreferences.Update(p => p.LastLoginTheme = choice.ToString());
                }
            }

            // Updated only after success; if an exception is thrown, the transition is seen again
            // on the next change.
            _wasRequired = _sessions.LoginRequired;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Tema do usuário: não foi possível aplicar");
        }
    }
}
