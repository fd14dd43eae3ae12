// Streams a 16 kHz 16-bit mono raw PCM file through one session and prints what the service raises.
// VoiceToTextDemo <server-url> <pcm-file> <app_uin> <sn> <license> [--en] [--translate]
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VoiceToTextLib;

namespace VoiceToTextDemo
{
    class Program
    {
        static async Task Main(string[] args)
        {
            // Log lines go to standard error, so standard output carries only the state, result
            // and error lines printed below.
            VoiceToTextLib.Diagnostics.Debug.LogReceived += line => Console.Error.WriteLine(line);
            // Arguments are read by position with no checks. Too few of them throw
            // IndexOutOfRangeException, and an app_uin that is not an integer makes int.Parse
            // throw.
            var service = new VoiceToTextService(int.Parse(args[2]), args[3], args[4], 0) { ServerUrl = args[0] };
            service.StateChanged += () => Console.WriteLine($"state changed: {service.State}");
            VoiceToTextSessionConnector session = await service.StartNewSession(!args.Contains("--en"), args.Contains("--translate"));
            session.SliceRecongnizing += (origin, translate) => Console.WriteLine($"recognizing: {origin} | {translate}");
            session.SliceRecongnized += (origin, translate) => Console.WriteLine($"recognized: {origin} | {translate}");
            session.ErrorOccured += error => Console.WriteLine($"error: {error}");

            byte[] pcm = File.ReadAllBytes(args[1]);
            // Each 3200-byte chunk is 1600 samples, which is 100 ms of 16 kHz 16-bit mono, so the
            // 100 ms delay paces the file at about real time. A 5000-byte file is sent as 3200
            // bytes, then 1800.
            for (int offset = 0; offset < pcm.Length; offset += 3200)
            {
                service.SendPcm(session, pcm.Skip(offset).Take(3200).ToArray());
                await Task.Delay(100);
            }
            // Gives the service a second to raise results for the last chunks before the session
            // is stopped.
            await Task.Delay(1000);
            service.StopSession(session);
            Console.WriteLine($"state: {service.State}");
        }
    }
}
