/*
 * Tracks the generation state of one key: not started, running with a stored task, or completed.
 * EnsureStarted uses double-checked locking around a SpinLock, so concurrent callers share one
 * task and the factory is asked once per start. This lasts until Finished marks the entry done and
 * drops the task.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Peltafen.Common.AsyncProviders
{
    /// <summary>
    /// As a mutable struct with an embedded SpinLock, it works only when used in place; a copy
    /// carries its own lock and state.
    /// </summary>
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
        public Task EnsureStarted(IGeneratorFactory generatorFactory, int key)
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
                if (_task is null)
                {
                    _task = generatorFactory.CreateGeneratorTask(key);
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

    public interface IGeneratorFactory
    {
        /// <summary>
        /// EnsureStarted calls this while holding the spin lock.
        /// </summary>
        Task CreateGeneratorTask(int key);
    }
}
