/*
 * Adapts one callback to IProgressHandler; Progress forwards its value and remembers it, so later
 * text-only updates repeat the last reported value.
 */
using IProgressHandler = Peltafen.Level.Abstractions.DataSources.IProgressHandler;

namespace Peltafen.Level.Abstractions.DataSources;

public class ProgressHandler(Action<double, string?> progressFunc) : IProgressHandler
{
    public Action<double, string?> ProgressFunc { get; } = progressFunc;

    #region IProgressHandler Members

    public void ProgressText(string text)
    {
        // Before any Progress call, the remembered value is 0.
        ProgressFunc(_progress, text);
    }

    public void Progress(double progress, string? text = null)
    {
        ProgressFunc(progress, text);
        _progress = progress;
    }

    #endregion

    private double _progress;
}
