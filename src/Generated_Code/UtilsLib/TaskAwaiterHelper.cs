using System;
using System.Threading;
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
            readonly ManualResetEventSlim ended = new ManualResetEventSlim(false);

            internal TaskAwaiter(Func<Task> function)
            {
                Task.Run(function).ContinueWith(task => ended.Set());
            }

            public void Await()
            {
                ended.Wait();
            }

            public void Dispose()
            {
                ended.Dispose();
            }
        }
    }
}
