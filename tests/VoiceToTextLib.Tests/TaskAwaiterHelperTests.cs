using System;
using System.Threading.Tasks;
using IXVEVO.UtilsLib;
using Xunit;

namespace VoiceToTextLib.Tests
{
    public class TaskAwaiterHelperTests
    {
        // VoiceToTextService.SendPcmTask waits under a lock for a send that fails while wscEx is null
        [Fact]
        public void AwaitWaitsForTheFunctionToEndAndDoesNotThrowWhenItFails()
        {
            bool ended = false;
            ITaskAwaiter awaiter = TaskAwaiterHelper.GetTaskAwaiter(async () =>
            {
                await Task.Delay(200);
                ended = true;
                throw new NullReferenceException();
            });
            awaiter.Await();
            ((IDisposable)awaiter).Dispose();
            Assert.True(ended);
        }
    }
}
