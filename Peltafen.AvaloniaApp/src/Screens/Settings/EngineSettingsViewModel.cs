/*
 * A view model with no members of its own, relying entirely on Caliburn.Micro's Screen base.
 */
using Caliburn.Micro;

namespace Peltafen.AvaloniaApp.Screens.Settings;

public class EngineSettingsViewModel : Screen;
