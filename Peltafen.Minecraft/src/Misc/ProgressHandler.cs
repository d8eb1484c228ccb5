namespace Peltafen.Minecraft.Misc;

/// <summary>
/// Helper class to convert progress Action callbacks to a IProgressHandler instance
/// </summary>
public class ProgressHandler : IProgressHandler
{
    private readonly Action<double, string> _progressCallback;

    public ProgressHandler(Action<double, string> progressCallback)
    {
        _progressCallback = progressCallback;
    }

    public void Progress(double progress, string text)
    {
        // Runs synchronously on the reporting thread, so the callback's cost is paid by the
        // caller.
        _progressCallback.Invoke(progress, text);
    }
}
