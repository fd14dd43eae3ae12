using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using XwCloudApi;

namespace VoiceToTextLib.Tests
{
    public class VoiceToTextServiceTests : IDisposable
    {
        readonly string prefix;
        XwCloudApiServer server;

        public VoiceToTextServiceTests()
        {
            // Port 0 lets the OS pick a free port, and the probe then lets it go so HttpListener
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            server = new XwCloudApiServer(prefix);
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }

        VoiceToTextService NewService(string license = "license")
        {
            return new VoiceToTextService(1, "sn", license, 0) { ServerUrl = "ws" + prefix.Substring("http".Length) };
        }

        // 16 kHz 16-bit mono: 1 s of silence, a 440 Hz tone, 0.5 s of silence
        static byte[] Tone(double seconds)
        {
            // For Tone(1.0), start is 16000 and end is 32000, so 40000 samples (80000 bytes) are
            // made. The tone covers 10 ms frames 100 to 199.
            int start = 16000, end = start + (int)(seconds * 16000);
            var pcm = new List<byte>();
            for (int i = 0; i < end + 8000; i++)
            {
                pcm.AddRange(BitConverter.GetBytes(i >= start && i < end ? (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000)) : (short)0));
            }
            return pcm.ToArray();
        }

        static async Task Send(VoiceToTextService service, VoiceToTextSessionConnector session, byte[] pcm)
        {
            // Same pacing as the demo: 3200 bytes is 100 ms, so Tone(1.0) goes out as 25 chunks
            // over about 2.5 s.
            for (int offset = 0; offset < pcm.Length; offset += 3200)
            {
                service.SendPcm(session, pcm.Skip(offset).Take(3200).ToArray());
                await Task.Delay(100);
            }
        }

        static ConcurrentQueue<string> Record(VoiceToTextSessionConnector session)
        {
            // A concurrent queue, since the session events may be raised off the test's thread.
            var lines = new ConcurrentQueue<string>();
            session.SliceRecongnizing += (origin, translate) => lines.Enqueue($"recognizing: {origin} | {translate}");
            session.SliceRecongnized += (origin, translate) => lines.Enqueue($"recognized: {origin} | {translate}");
            return lines;
        }

        static async Task Until(Func<bool> condition)
        {
            // Polls up to 200 times, 50 ms apart, for about 10 s. The final Assert makes a timeout
            // fail the test instead of falling through.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(condition());
        }

        [Fact]
        public async Task ChineseSessionWithTranslationIsRecognized()
        {
            int logLines = 0;
            Action<string> onLog = line => logLines++;
            // LogReceived is static and shared by every test, so it is unhooked again once this
            // session is done.
            Diagnostics.Debug.LogReceived += onLog;
            VoiceToTextService service = NewService();
            var states = new ConcurrentQueue<VoiceToTextService.StateEnum>();
            service.StateChanged += () => states.Enqueue(service.State);
            VoiceToTextSessionConnector session = await service.StartNewSession(true, true);
            ConcurrentQueue<string> lines = Record(session);

            await Send(service, session, Tone(1.0));
            await Until(() => lines.Any(line => line.StartsWith("recognized:")));
            service.StopSession(session);
            Diagnostics.Debug.LogReceived -= onLog;

            // Segments open while a chunk is still being sent, so the first event is a recognizing
            // one.
            Assert.StartsWith("recognizing: zh segment 1: ", lines.First());
            Assert.Equal("recognized: zh segment 1: 1.00 s | en segment 1: 1.00 s", lines.Last());
            Assert.Equal(new[] { VoiceToTextService.StateEnum.Working, VoiceToTextService.StateEnum.Stoped }, states);
            Assert.NotEqual(0, logLines);
        }

        [Fact]
        public async Task TwoSessionsGetOnlyTheirOwnResults()
        {
            VoiceToTextService service = NewService();
            VoiceToTextSessionConnector chinese = await service.StartNewSession(true, true);
            VoiceToTextSessionConnector english = await service.StartNewSession(false, false);
            ConcurrentQueue<string> chineseLines = Record(chinese), englishLines = Record(english);

            await Task.WhenAll(Send(service, chinese, Tone(1.0)), Send(service, english, Tone(0.5)));
            // Tone(0.5) is 50 loud frames, hence "0.50 s". The English session asked for no
            // translation, so the text after "|" is empty.
            await Until(() => chineseLines.Contains("recognized: zh segment 1: 1.00 s | en segment 1: 1.00 s") && englishLines.Contains("recognized: en segment 1: 0.50 s | "));
            Assert.All(chineseLines, line => Assert.Matches(": zh segment 1: .* \\| en segment 1: ", line));
            Assert.All(englishLines, line => Assert.Matches(": en segment 1: .* s \\| $", line));

            service.StopSession(english);
            int englishCount = englishLines.Count;
            await Task.WhenAll(Send(service, chinese, Tone(1.0)), Send(service, english, Tone(1.0)));
            await Until(() => chineseLines.Contains("recognized: zh segment 2: 1.00 s | en segment 2: 1.00 s"));
            service.StopSession(chinese);
            // A stopped session must raise nothing more, even while SendPcm is still called for
            // it.
            Assert.Equal(englishCount, englishLines.Count);
        }

        [Fact]
        public async Task RefusedSignInRaisesErrorOccured()
        {
            VoiceToTextService service = NewService(license: "");
            VoiceToTextSessionConnector session = await service.StartNewSession(true, false);
            ConcurrentQueue<string> lines = Record(session);
            var errors = new ConcurrentQueue<string>();
            session.ErrorOccured += errors.Enqueue;

            await Send(service, session, Tone(0.5));
            service.StopSession(session);

            Assert.Contains(errors, error => error.Contains("100010001"));
            Assert.Empty(lines);
        }

        [Fact]
        public async Task SessionGoesOnAfterReconnecting()
        {
            VoiceToTextService service = NewService();
            var states = new ConcurrentQueue<VoiceToTextService.StateEnum>();
            service.StateChanged += () => states.Enqueue(service.State);
            VoiceToTextSessionConnector session = await service.StartNewSession(true, false);
            ConcurrentQueue<string> lines = Record(session);

            // Stop aborts every open socket, which should drive the service into Reconnecting.
            server.Stop();
            await Until(() => states.Contains(VoiceToTextService.StateEnum.Reconnecting));
            // The new server has an empty token table and a fresh per-connection session table.
            // Results only come back after a new sign-in, with seq counting from 0 on the new
            // connection.
            server = new XwCloudApiServer(prefix);
            server.Start();
            await Until(() => states.Last() == VoiceToTextService.StateEnum.Working);
            await Send(service, session, Tone(0.5));
            await Until(() => lines.Contains("recognized: zh segment 1: 0.50 s | "));
            service.StopSession(session);
        }

        [Fact]
        public async Task StalledSendDoesNotHoldUpSendPcm()
        {
            // a server that takes the connection and never reads from it, so a large send stalls
            server.Stop();
            // Takes the server's prefix with a bare listener, so the handshake succeeds but
            // nothing is ever read.
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task<HttpListenerContext> context = listener.GetContextAsync();
            VoiceToTextService service = NewService();
            Task<VoiceToTextSessionConnector> started = service.StartNewSession(true, false);
            // The handshake is accepted before the started task is awaited, so the session comes
            // up on this silent connection.
            var accepted = await (await context).AcceptWebSocketAsync(null);
            VoiceToTextSessionConnector session = await started;

            // 16 MiB with no reader is more than the socket can buffer, so this send stalls.
            service.SendPcm(session, new byte[16 * 1024 * 1024]);
            await Task.Delay(1000);
            Task sendPcm = Task.Run(() => service.SendPcm(session, new byte[3200]));
            // WhenAny gives back whichever task ends first, so the test fails if the 5 s delay
            // beats SendPcm.
            Assert.Same(sendPcm, await Task.WhenAny(sendPcm, Task.Delay(5000)));
            service.StopSession(session);
            accepted.WebSocket.Dispose();
            listener.Close();
        }
    }
}
