/*
 * Tracks one key's generation with a lazily created task that is guarded by a SpinLock, plus a
 * volatile done flag. Callers get the shared task while it runs and a completed task afterwards.
 * The struct has to be used in place, because a copy would duplicate its lock and state.
 */
using System.Runtime.CompilerServices;

namespace Peltafen.Core.AsyncProviders;

public struct GeneratorEntry
{
    private volatile Task? _task;
    private volatile bool _isCompleted;
    private SpinLock _spinLock;

    public bool IsCompleted => _isCompleted;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Finished()
    {
        var lockTaken = false;
        _spinLock.Enter(ref lockTaken);
        try
        {
            _isCompleted = true;
            _task = null;
        }
        finally
        {
            if (lockTaken)
            {
                _spinLock.Exit();
            }
        }
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Task EnsureStarted(IGeneratorFactory factory, int param)
    {
        if (_isCompleted)
        {
            return Task.CompletedTask;
        }

        var lockTaken = false;
        _spinLock.Enter(ref lockTaken);
        try
        {
            if (_isCompleted)
            {
                return Task.CompletedTask;
            }

            // The task is created once, under the lock. Finished takes the same lock, so it can't
            // clear _task before this assignment happens.
            _task ??= factory.CreateGeneratorTask(param);
            return _task;
        }
        finally
        {
            if (lockTaken)
            {
                _spinLock.Exit();
            }
        }
    }
}

public interface IGeneratorFactory
{
    Task CreateGeneratorTask(int param);
}
