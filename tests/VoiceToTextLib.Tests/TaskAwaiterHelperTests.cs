/*
 * Checks that Await blocks until the async function has finished, then rethrows its exception as
 * is.
 */
using System;
using System.Threading.Tasks;
using IXVEVO.UtilsLib;
using Xunit;

namespace VoiceToTextLib.Tests
{
    public class TaskAwaiterHelperTests
    {
        [Fact]
        public void AwaitWaitsForTheFunctionToEndAndThrowsWhatItThrew()
        {
            bool ended = false;
            ITaskAwaiter awaiter = TaskAwaiterHelper.GetTaskAwaiter(async () =>
            {
                await Task.Delay(200);
                ended = true;
                throw new NullReferenceException();
            });
            Assert.Throws<NullReferenceException>(awaiter.Await);
            ((IDisposable)awaiter).Dispose();
            // Proves that the code before the throw ran, so Await really outlasted the 200 ms
            // delay.
            Assert.True(ended);
        }
    }
}
