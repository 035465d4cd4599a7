/*
 * Applies or toggles a dark or light theme, with a change event.
 */
using System;

namespace GSTCompliance.Application.Common.Interfaces;

public interface IThemeService
{
    bool IsDarkTheme { get; }
    void ApplyTheme(bool isDark);
    void ToggleTheme();

    event EventHandler<bool> ThemeChanged;
}
