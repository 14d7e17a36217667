using System;
using System.IO.Compression;
using System.Threading.Tasks;
using static Utils.StringExtensions;

namespace Utils
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Repeatedly evaluates <paramref name="condition"/> until it returns 
        /// <see langword="true"/>, <paramref name="timeout"/> expires or until 
        /// <see cref="Exception"/> is <see langword="catch"/>ed.
        /// </summary>
        /// <param name="condition">Delegate to evaluate.</param>
        /// <param name="frequency">Evaluation interval.</param>
        /// <param name="timeout">Time after which the evaluation should be cancelled if <paramref name="condition"/> 
        /// haven't returned <see langword="true"/> yet. Use <value><c>-1</c></value> 
        /// to disable <paramref name="timeout"/> control.</param>
        /// <returns><see langword="bool"/> indicating the result of the last evaluation of 
        /// <paramref name="condition"/>. <see langword="false"/> is returned if aborted.
        /// <para>Note that <paramref name="timeout"/> control requires one additional running 
        /// <see cref="Task"/> for each call of this method.</para></returns>
        public static async Task<bool> TryWaitWhile(Func<bool> condition,
            int frequency = 25, int timeout = -1)
        {
            // The loop keeps polling while condition returns true, and ends when it returns false
            // or when _cancel is set.
            try
            {
                bool _cancel = false;
                var taskFunc = Task.Run(async () =>
                {
                    while (!_cancel && condition())
                        await Task.Delay(frequency);
                });
                // Task.Delay(-1) never completes, so with timeout -1 only the polling task can
                // finish. Returns true only if the polling task finished successfully before the timeout.
                bool completed = taskFunc == await Task.WhenAny(taskFunc, Task.Delay(timeout))
                    && taskFunc.Status == TaskStatus.RanToCompletion;
                // Stops the background loop after a timeout; it exits at its next check, up to one
                // frequency later.
                _cancel = true;
                return completed;
            }
            catch { }
            return false;
        }
    }
}
