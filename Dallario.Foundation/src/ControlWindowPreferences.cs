/*
 * Holds the stay-on-top setting persisted as JSON by ControlWindowPreferencesService.
 */
namespace Dallario;

public sealed record ControlWindowPreferences(bool StayOnTop);
