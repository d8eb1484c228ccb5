/*
 * Tracks a one-time generation job so that it starts at most once while unfinished. EnsureStarted
 * returns the running task and creates it through the factory on the first call. Once Finished has
 * been called, every later call gets a completed task instead.
 */
using System.Runtime.CompilerServices;
using Nito.AsyncEx;
using Peltafen.Level;

namespace Peltafen.Core.Tags;

public struct GeneratorEntry
{
    private volatile Task? _task;
    private volatile bool _isCompleted;
    private SpinLock _spinLock;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Finished()
    {
        bool lockTaken = false;
        _spinLock.Enter(ref lockTaken);
        try
        {
            _isCompleted = true;
            // Dropping the task lets it be collected, and callers rely on the completed flag from
            // here on.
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
        // This is a lock-free fast path once the job is finished. The flag is checked again under
        // the lock because Finished may run between the two checks.
        if (_isCompleted)
        {
            return Task.CompletedTask;
        }

        bool lockTaken = false;
        _spinLock.Enter(ref lockTaken);
        try
        {
            if (_isCompleted)
            {
                return Task.CompletedTask;
            }
        
            if (_task == null)
            {
                // The factory runs while the spin lock is held, so other callers spin until it
                // returns.
                _task = factory.CreateGeneratorTask(param);
            }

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
