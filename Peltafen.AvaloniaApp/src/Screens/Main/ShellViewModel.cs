/*
 * Conducts one level screen at a time beside a browser, copies log events into a text document,
 * and opens levels when the message bus asks. Opens can overlap: each loads its world outside the
 * lock and then activates under it, so a later open replaces an earlier one in turn. Closing takes
 * the same lock to mark the shell closed, then waits for the opens still running, and any that
 * finish after that close their level instead of showing it.
 */
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using Caliburn.Micro;
using DialogHostAvalonia;
using Nito.AsyncEx;
using Peltafen.AvaloniaApp.Misc.MainMenus;
using Peltafen.AvaloniaApp.Screens.Browser;
using Peltafen.AvaloniaApp.Screens.Browser.BrowserItems;
using Peltafen.AvaloniaApp.Screens.Level;
using Peltafen.AvaloniaApp.Screens.Settings;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.SourceGenerators;
using Serilog.Events;

namespace Peltafen.AvaloniaApp.Screens.Main;

// The main window's model: the browser beside the active level screen, the main menu, the settings dialog and the log.
public partial class ShellViewModel : Conductor<Screen>, IHaveMainMenuHost, IBrowserConductor
{
    private readonly MultipleDisposable _disposables = new();
    private readonly IMessageBus _messageBus;
    private readonly AsyncLock _activateLock = new(); // opens that overlap (a double-click) replace the level screen one after another
    private readonly AsyncCountdownEvent _opens = new(0); // the opens under way, which the shell's close waits for
    /// <summary>
    /// Set under the activate lock when the shell closes, and read under the same lock by each
    /// open.
    /// </summary>
    private bool _closed;

    public MainMenuHost MainMenuHost { get; } = new();

    public TextDocument LogDocument { get; } = new();

    [Reactive]
    public partial bool IsBrowserVisible { get; set; }

    [Reactive]
    public partial Screen? Browser { get; set; }

    [Reactive]
    public partial ReactiveCommand<RxVoid, RxVoid> OpenSettingsCommand { get; private set; }

    public ShellViewModel(IMessageBus messageBus)
    {
        _messageBus = messageBus;
        DisplayName = "Peltafen";
        IsBrowserVisible = true;
    }

    protected override async Task OnInitializedAsync(CancellationToken cancellationToken)
    {
        await base.OnInitializedAsync(cancellationToken);

        // Log events can arrive on any thread, so each append is posted to the UI thread and goes
        // at the end of the document.
        _messageBus.Listen<LogEvent>()
            .SubscribePrimitives(e => Dispatcher.UIThread.Post(() => LogDocument.Insert(LogDocument.TextLength, FormatLogLine(e))))
            .DisposeWith(_disposables);

        Browser = IoC.Get<BrowserViewModel>();
        await Browser.ActivateAsync(cancellationToken);
        // The open is not awaited; OpenLevelAsync logs its own failures.
        _messageBus.Listen<OpenLevelMessage>().SubscribePrimitives(m => _ = OpenLevelAsync(m)).DisposeWith(_disposables);

        OpenSettingsCommand = ReactiveCommand.CreateFromTask(OpenSettingsAsync).DisposeWith(_disposables);
        MainMenuHost.AddMainMenu(new MainMenu
        {
            Items =
            [
                new MainMenuSub
                {
                    Header = "_File",
                    Groups = [new MainMenuGroup { Id = "settings", Items = [new MainMenuItem { Header = "_Settings...", Command = OpenSettingsCommand }] }],
                },
            ],
        });
    }

    // Opens the world as the level screen, in place of the one open before.
    public async Task OpenLevelAsync(OpenLevelMessage message)
    {
        // Counted before any work, so a close that starts now waits for this open; the finally
        // block signals even when the open fails.
        _opens.AddCount();
        var level = IoC.Get<LevelViewModel>();
        try
        {
            // The world loads outside the lock, so a slow load holds up neither other opens nor
            // the shell's close.
            await level.OpenAsync(message.Path, message.DimensionId, this);
            using (await _activateLock.LockAsync())
            {
                if (_closed) // opened after the shell closed: closed, not shown
                {
                    // The level is activated first so that the close that follows runs its
                    // teardown and releases the world that was just loaded.
                    await level.ActivateAsync();
                    await level.DeactivateAsync(true);
                }
                else
                    await ActivateItemAsync(level);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Could not open {Path}", message.Path);
            await level.DeactivateAsync(true);
        }
        finally
        {
            _opens.Signal();
        }
    }

    /// <summary>
    /// Resolves the settings view model from the container, activates it, and shows it in the
    /// dialog host named "GlobalSettings" until the dialog closes.
    /// </summary>
    private static async Task OpenSettingsAsync()
    {
        var settings = IoC.Get<GlobalSettingsViewModel>();
        await settings.ActivateAsync();
        await DialogHost.Show(settings, "GlobalSettings");
    }

    // "[time LVL] message", the form LogViewer colours.
    public static string FormatLogLine(LogEvent e)
    {
        // Fatal, and any level not listed here, maps to FTL.
        var level = e.Level switch
        {
            LogEventLevel.Verbose => "VRB",
            LogEventLevel.Debug => "DBG",
            LogEventLevel.Information => "INF",
            LogEventLevel.Warning => "WRN",
            LogEventLevel.Error => "ERR",
            _ => "FTL",
        };
        // For example, a warning logged at 14:03:07 reads "[14:03:07 WRN] text". An exception
        // follows on its own line, and every entry ends with a newline.
        return $"[{e.Timestamp:HH:mm:ss} {level}] {e.RenderMessage()}{(e.Exception != null ? "\n" + e.Exception : "")}\n";
    }

    protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
    {
        using (await _activateLock.LockAsync(cancellationToken)) // not while an opened level is activated
        {
            await base.OnDeactivateAsync(close, cancellationToken);
            // After this, opens that reach the lock close their level instead of activating it.
            _closed = close;
        }
        if (close)
        {
            // Unsubscribing first means the bus starts no new open while the running ones are
            // awaited.
            _disposables.Dispose();
            await _opens.WaitAsync(); // the opens under way close their level
        }
    }
}
