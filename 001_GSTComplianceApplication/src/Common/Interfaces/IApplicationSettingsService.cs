/*
 * Exposes the current AppSettings, with async load and save of a settings object.
 */
using GSTCompliance.Shared.Models;

namespace GSTCompliance.Application.Common.Interfaces;

public interface IApplicationSettingsService
{
    AppSettings CurrentSettings { get; }
    Task LoadSettingsAsync();
    Task SaveSettingsAsync(AppSettings settings);
}
