/*
 * Starts an async function on the thread pool as soon as the awaiter is made, and lets synchronous
 * code block on it later. Await rethrows the function's own exception, not an AggregateException.
 */
using System;
using System.Threading.Tasks;

namespace IXVEVO.UtilsLib
{
    public static class TaskAwaiterHelper
    {
        public static ITaskAwaiter GetTaskAwaiter(Func<Task> function)
        {
            return new TaskAwaiter(function);
        }

        class TaskAwaiter : ITaskAwaiter, IDisposable
        {
            readonly Task task;

            internal TaskAwaiter(Func<Task> function)
            {
                task = Task.Run(function);
            }

            public void Await()
            {
                task.GetAwaiter().GetResult();
            }

            public void Dispose()
            {
                // Task.Dispose throws unless the task has finished, so call it only after Await
                // has returned or thrown.
                task.Dispose();
            }
        }
    }
}
