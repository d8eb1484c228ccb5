/*
 * Progress sink: text-only updates, or a numeric progress value with optional text.
 */
namespace Peltafen.Level.Abstractions.DataSources;

public interface IProgressHandler
{
    void ProgressText(string text);
    void Progress(double progress, string? text = null);
}
