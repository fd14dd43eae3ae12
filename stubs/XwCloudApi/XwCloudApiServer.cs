// Stand-in for the Xiaowei cloud open API (wss://xwcloudapi.weixin.qq.com), a remote sign-in and speech service
// that cannot be had here. It speaks the WebSocket protocol that VoiceToTextLib speaks and computes its answers from
// what it is sent: /xwopenapi/authdevice gives a token to any device with an sn and a license, and
// /xwopenapi/interpretation finds speech segments in the PCM by loudness and names them ("zh segment 1: 1.20 s")
// in place of recognizing and translating words.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace XwCloudApi
{
    public class XwCloudApiServer
    {
        const int FrameBytes = 320; // 10 ms of 16 kHz 16-bit mono PCM
        const int SpeechLevel = 500; // mean absolute sample above which a frame is speech
        const int SilentFramesToClose = 30; // 300 ms

        class Session
        {
            public long NextSeq;
            public List<byte> Pending = new List<byte>();
            public int Frame;
            public int Segments;
            public int SegmentStart = -1; // first speech frame of the open segment, -1 when none is open
            public int LastSpeech;
        }

        readonly HttpListener listener = new HttpListener();
        readonly ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();
        readonly ConcurrentDictionary<WebSocket, bool> sockets = new ConcurrentDictionary<WebSocket, bool>();

        public XwCloudApiServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            listener.Close();
            foreach (WebSocket socket in sockets.Keys)
            {
                socket.Abort();
            }
        }

        async Task AcceptLoop()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) // the listener was stopped
                {
                    return;
                }
                _ = Serve(context);
            }
        }

        async Task Serve(HttpListenerContext context)
        {
            WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            sockets[socket] = true;
            var sessions = new Dictionary<string, Session>();
            try
            {
                for (string request = await ReceiveText(socket); request != null; request = await ReceiveText(socket))
                {
                    foreach (JsonObject answer in Answer(JsonNode.Parse(request).AsObject(), sessions))
                    {
                        string content = Convert.ToBase64String(Encoding.UTF8.GetBytes(answer.ToJsonString()));
                        byte[] message = Encoding.UTF8.GetBytes(new JsonObject { ["content"] = content }.ToJsonString());
                        await socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"XwCloudApi connection ended: {e.Message}");
            }
            sockets.TryRemove(socket, out _);
            socket.Dispose();
        }

        static async Task<string> ReceiveText(WebSocket socket)
        {
            var message = new MemoryStream();
            byte[] buffer = new byte[8192];
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            return Encoding.UTF8.GetString(message.ToArray());
        }

        IEnumerable<JsonObject> Answer(JsonObject request, Dictionary<string, Session> sessions)
        {
            JsonNode http = request["http"];
            byte[] content = Convert.FromBase64String((string)request["content"]);
            if ((string)http["path"] == "/xwopenapi/authdevice")
            {
                JsonNode device = JsonNode.Parse(content);
                if (string.IsNullOrEmpty((string)device["sn"]) || string.IsNullOrEmpty((string)device["license"]))
                {
                    yield return Response(3, new JsonObject { ["code"] = 1, ["msg"] = "sn and license are required" });
                    yield break;
                }
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = true;
                long expireTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 7200;
                yield return Response(3, new JsonObject { ["code"] = 0, ["msg"] = "ok", ["token"] = token, ["expire_time"] = expireTime });
            }
            else if ((string)http["path"] == "/xwopenapi/interpretation")
            {
                NameValueCollection query = HttpUtility.ParseQueryString((string)http["query"]);
                string sessionID = query["session_id"];
                long seq = long.Parse(query["seq"]);
                if (!tokens.ContainsKey((string)http["header"]["Ticket"]))
                {
                    const string msg = "ticket is not valid";
                    yield return Response(2, new JsonObject { ["code"] = 100010001, ["msg"] = msg });
                    yield return Response(1, new JsonObject { ["code"] = 100010001, ["msg"] = msg, ["session_id"] = sessionID, ["seq"] = seq });
                    yield break;
                }
                if (!sessions.TryGetValue(sessionID, out Session session))
                {
                    session = sessions[sessionID] = new Session();
                }
                if (seq != session.NextSeq)
                {
                    yield return Response(2, new JsonObject { ["code"] = 100030001, ["msg"] = $"seq {seq} is not the next one, {session.NextSeq}" });
                    yield break;
                }
                session.NextSeq++;
                session.Pending.AddRange(content);
                byte[] pcm = session.Pending.ToArray();
                int frames = pcm.Length / FrameBytes;
                session.Pending.RemoveRange(0, frames * FrameBytes);
                for (int frame = 0; frame < frames; frame++, session.Frame++)
                {
                    long level = 0;
                    for (int i = frame * FrameBytes; i < (frame + 1) * FrameBytes; i += 2)
                    {
                        level += Math.Abs((int)BitConverter.ToInt16(pcm, i));
                    }
                    if (level > SpeechLevel * (FrameBytes / 2))
                    {
                        if (session.SegmentStart < 0)
                        {
                            session.SegmentStart = session.Frame;
                            session.Segments++;
                        }
                        session.LastSpeech = session.Frame;
                    }
                    else if (session.SegmentStart >= 0 && session.Frame - session.LastSpeech >= SilentFramesToClose)
                    {
                        yield return Recognition(session, sessionID, seq, query, true);
                        session.SegmentStart = -1;
                    }
                }
                if (session.SegmentStart >= 0)
                {
                    yield return Recognition(session, sessionID, seq, query, false);
                }
            }
        }

        static JsonObject Recognition(Session session, string sessionID, long seq, NameValueCollection query, bool isFinal)
        {
            string seconds = ((session.LastSpeech + 1 - session.SegmentStart) / 100.0).ToString("0.00", CultureInfo.InvariantCulture);
            var data = new JsonArray { new JsonObject { ["data_type"] = "asr", ["data"] = $"{query["from_lang"]} segment {session.Segments}: {seconds} s" } };
            if (query["open_trans"] == "1")
            {
                data.Add(new JsonObject { ["data_type"] = "translate", ["data"] = $"{query["to_lang"]} segment {session.Segments}: {seconds} s" });
            }
            return Response(1, new JsonObject { ["code"] = 0, ["msg"] = "ok", ["session_id"] = sessionID, ["seq"] = seq, ["is_final"] = isFinal, ["data"] = data });
        }

        static JsonObject Response(int type, JsonObject response)
        {
            return new JsonObject { ["type"] = type, ["response"] = response.ToJsonString() };
        }
    }
}
