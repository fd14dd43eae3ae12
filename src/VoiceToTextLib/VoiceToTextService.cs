/*
 * Streams PCM audio for several concurrent recognition sessions over one shared WebSocket and
 * sends the recognition and translation results back to each session's events. The first
 * StartNewSession opens the socket, sends a device-authorization request and starts a polling
 * loop. Every 100 ms that loop turns each session's buffered bytes into Base64 JSON requests that
 * carry the current token. The last StopSession closes the socket. Incoming messages are unwrapped
 * from Base64 JSON and handled by type: storing the token, reacting to service errors, or
 * delivering text to the matching connector. SessionDictionary, guarded by dictionaryLocker, is
 * the state shared by callers, the send loop and the receive thread, and a dropped socket moves
 * State to Reconnecting until a new connection succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Networking.Connectivity;

namespace VoiceToTextLib
{
    public class VoiceToTextService
    {
        /// <summary>
        /// Working covers both an open connection and a first attempt in progress; Reconnecting is
        /// set only by the disconnect handler, and Stoped only after the last session ends.
        /// </summary>
        public enum StateEnum
        {
            Stoped,
            Working,
            Reconnecting,
        }

        /// <summary>
        /// Request counter shared by the token request and every PCM request on the current
        /// connection; it is reset to 0 for each new connection.
        /// </summary>
        long seq = 0;
        long expireTime = 0;
        string sn = "";
        string license = "";
        int app_uin = 0;
        int pid = 0;
        /// <summary>
        /// Filled in from the type 3 reply and sent as the Ticket header of every PCM request; it
        /// stays empty until the first such reply arrives.
        /// </summary>
        string token = "";
        WebSocketClientEx wscEx;
        /// <summary>
        /// Active sessions keyed by their current 15-character ID; it is read and written only
        /// under dictionaryLocker, because callers, the send loop and the receive thread all touch
        /// it.
        /// </summary>
        Dictionary<string, VoiceToTextSessionConnector> SessionDictionary { get; } = new Dictionary<string, VoiceToTextSessionConnector>();
        object dictionaryLocker = new object();
        public VoiceToTextService(int app_uin, string sn, string license, int pid)
        {
            this.sn = sn;
            this.license = license;
            this.app_uin = app_uin;
            this.pid = pid;
        }

        public string ServerUrl { get; set; } = "wss://xwcloudapi.weixin.qq.com";

        public event Action StateChanged;
        StateEnum state = StateEnum.Stoped;
        /// <summary>
        /// The setter raises StateChanged only when the value actually changes, so assigning
        /// Working again during reconnects does not fire it a second time.
        /// </summary>
        public StateEnum State
        {
            get
            {
                return state;
            }
            set
            {
                if (value != state)
                {
                    state = value;
                    StateChanged?.Invoke();
                }
            }
        }
        /// <summary>
        /// Time of the last token request, used to limit re-requests after error 100010001 to one
        /// per 60 seconds.
        /// </summary>
        DateTime lastGetTokenTime = DateTime.MinValue;
        /// <summary>
        /// The connector is registered before any connection work, so the caller gets it back even
        /// if the connect fails and the reconnect loop takes over. Only the caller that finds the
        /// dictionary empty starts the socket and the send loop; later sessions share both.
        /// </summary>
        public async Task<VoiceToTextSessionConnector> StartNewSession(bool fromChinese, bool useTranslate)
        {
            //웹소켓 연결이 안맺어져있으면 시작하고..token도 받아옴..

            bool firstSession = false;
            // Session IDs are the first 15 hex digits of a new GUID with the dashes removed.
            string id = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 15);
            VoiceToTextSessionConnector connector;
            lock (dictionaryLocker)
            {
                if (SessionDictionary.Count == 0)
                {
                    firstSession = true;
                }
                connector = new VoiceToTextSessionConnector(fromChinese, useTranslate);
                connector.SessionID = id;
                SessionDictionary.Add(id, connector);
            }
            if (firstSession)
            {
                // Working must be set before connecting: if the connect throws, the disconnect
                // handler starts reconnecting only when State is Working.
                State = StateEnum.Working;
                await StartWebSocketConnect();
                // The send loop is not awaited; it runs until the dictionary becomes empty.
                Task.Run(SendPcmTask);
            }
            return connector;
        }
        async Task StartWebSocketConnect()
        {
            try
            {
                // Each new connection restarts the counter at 0, so the token request sent right
                // after goes out with seq 0.
                seq = 0;
                wscEx = new WebSocketClientEx();
                wscEx.MessageReceived += WebSocketClientEx_MessageReceived;
                wscEx.Disconnected += WebSocketClientEx_Disconnected;
                await wscEx.Init(ServerUrl);
                // GetToken only sends the request; the token itself arrives later as a type 3
                // message on the receive thread.
                await GetToken();
                State = StateEnum.Working;

            }
            catch (Exception e)
            {
                Diagnostics.Debug.WriteLine("VoiceToTextService StartWebSocketConnect fail:" + e.Message);
                // A failed connect is passed to the disconnect handler so the retry loop deals
                // with it. During an active reconnect that handler returns at once, because State
                // is already Reconnecting, and the running loop simply tries again.
                WebSocketClientEx_Disconnected();
            }
        }



        private void WebSocketClientEx_Disconnected()
        {
            // Runs on the thread pool so the caller, a receive loop or a failed send, is not
            // blocked. The State check means only the first report of a drop starts the loop, and
            // drops after StopSession has set Stoped are ignored.
            Task.Run(async () =>
            {
                if (State != StateEnum.Working)
                {
                    return;
                }
                State = StateEnum.Reconnecting;
                // Each pass discards the old client and tries a fresh one. A successful connect
                // sets Working and ends the loop; a failed one leaves State at Reconnecting, and
                // the loop retries after one second.
                while (State == StateEnum.Reconnecting)
                {
                    //연결 재시도..
                    StopWebSocketConnect();
                    await StartWebSocketConnect();
                    lock (dictionaryLocker)
                    {
                        foreach (var item in SessionDictionary)
                        {
                            // Zeroing both counters makes each session's requests on the new
                            // connection start again at seq 0, and interim results are not
                            // filtered against the old connection's numbers.
                            item.Value.Seq = item.Value.ResponseSeq = 0;
                        }
                    }
                    if (State != StateEnum.Reconnecting)
                    {
                        return;
                    }
                    await Task.Delay(1000);
                }
            });
        }
        /// <summary>
        /// Builds the device-authorization request. The credentials are serialized as JSON and
        /// Base64-encoded into content, then wrapped in an outer JSON with an empty Ticket and a
        /// fresh request ID, and sent as one text frame.
        /// </summary>
        async Task GetToken()
        {
            string reqId = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 15);
            JsonObject json = new JsonObject();
            json.Add("cmd", JsonValue.CreateNumberValue(0));
            json.Add("product", JsonValue.CreateNumberValue(6201));
            json.Add("seq", JsonValue.CreateNumberValue(seq));
            seq++;
            JsonObject http = new JsonObject();
            http.Add("method", JsonValue.CreateStringValue("post"));
            http.Add("path", JsonValue.CreateStringValue("/xwopenapi/authdevice"));
            http.Add("query", JsonValue.CreateStringValue(""));
            JsonObject header = new JsonObject();
            header.Add("Host", JsonValue.CreateStringValue("xwcloudapi.weixin.qq.com"));
            header.Add("Ticket", JsonValue.CreateStringValue(""));
            header.Add("RequestID", JsonValue.CreateStringValue(reqId));
            http.Add("header", header);
            json.Add("http", http);

            JsonObject body = new JsonObject();
            body.Add("app_uin", JsonValue.CreateNumberValue(app_uin));
            body.Add("sn", JsonValue.CreateStringValue(sn));
            body.Add("license", JsonValue.CreateStringValue(license));
            body.Add("pid", JsonValue.CreateNumberValue(pid));
            string content = Convert.ToBase64String(Encoding.Default.GetBytes(body.ToString()));
            json.Add("content", JsonValue.CreateStringValue(content));
            await wscEx.SendAsync(Encoding.Default.GetBytes(json.ToString()).ToList(), WebSocketMessageType.Text);
            // Stamped after sending, so the 60-second limit counts from when the request went out.
            lastGetTokenTime = DateTime.Now;
        }
        /// <summary>
        /// Gives every live connector a fresh ID and zeroed counters but keeps the same object, so
        /// the caller's reference stays valid. Results still tagged with an old ID no longer match
        /// and are dropped.
        /// </summary>
        void ResetSessionID()
        {
            lock (dictionaryLocker)
            {
                VoiceToTextSessionConnector[] connectors = SessionDictionary.Values.ToArray();
                SessionDictionary.Clear();
                foreach (var item in connectors)
                {
                    string newID = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 15);
                    item.SessionID = newID;
                    item.Seq = 0;
                    item.ResponseSeq = 0;
                    SessionDictionary[newID] = item;
                }
            }
        }
        /// <summary>
        /// Messages are wrapped twice: the outer JSON carries Base64 content, which decodes to JSON
        /// with a numeric type and a response field that is itself a JSON string. Any parse or
        /// lookup exception is logged by the catch and the message is skipped.
        /// </summary>
        void WebSocketClientEx_MessageReceived(byte[] message, WebSocketMessageType messageType)
        {
            try
            {
                if (JsonObject.TryParse(Encoding.Default.GetString(message), out JsonObject json))
                {
                    string content = json.GetNamedString("content", "");
                    if (string.IsNullOrEmpty(content))
                    {
                        return;
                    }
                    byte[] data = Convert.FromBase64String(content);
                    if (!JsonObject.TryParse(Encoding.Default.GetString(data), out JsonObject jsonResponse))
                    {
                        return;
                    }
                    // GetNamedNumber without a default throws when type is missing, which ends in
                    // the catch below.
                    double type = jsonResponse.GetNamedNumber("type");
                    Diagnostics.Debug.WriteLine(jsonResponse.ToString());
                    // Type 3 is the token reply; token and expire time are overwritten with
                    // whatever it carries, or with an empty string and 0 when a field is absent.
                    if (type == 3)
                    {
                        JsonObject jsonInfo;
                        if (JsonObject.TryParse(jsonResponse.GetNamedString("response"), out jsonInfo))
                        {
                            int code = (int)jsonInfo.GetNamedNumber("code", -1);
                            token = jsonInfo.GetNamedString("token", "");
                            expireTime = (long)jsonInfo.GetNamedNumber("expire_time", 0);
                        }
                    }
                    else if (type == 2)
                    {
                        JsonObject jsonInfo;
                        if (JsonObject.TryParse(jsonResponse.GetNamedString("response"), out jsonInfo))
                        {
                            int code = (int)jsonInfo.GetNamedNumber("code", -1);
                            if (code != 0)
                            {
                                if (code == 100030001)
                                {
                                    ResetSessionID();
                                }
                                else if (code == 100010001)
                                {
                                    if (DateTime.Now - lastGetTokenTime > TimeSpan.FromSeconds(60))
                                    {
                                        // The token request is started without being awaited, so
                                        // this handler returns right away.
                                        GetToken();
                                    }
                                }
                            }
                        }
                    }
                    else if (type == 1)
                    {
                        JsonObject jsonInfo;
                        if (!JsonObject.TryParse(jsonResponse.GetNamedString("response"), out jsonInfo))
                        {
                            return;
                        }
                        int code = (int)jsonInfo.GetNamedNumber("code", -1);
                        string sessionID = jsonInfo.GetNamedString("session_id", "");
                        VoiceToTextSessionConnector connector = null;
                        bool isFinal = jsonInfo.GetNamedBoolean("is_final", false);
                        // This local seq hides the connection-wide counter field inside this
                        // branch.
                        long seq = (long)jsonInfo.GetNamedNumber("seq", 0);
                        lock (dictionaryLocker)
                        {
                            if (!SessionDictionary.ContainsKey(sessionID))
                            {
                                return;
                            }
                            else
                            {
                                connector = SessionDictionary[sessionID];
                            }
                        }
                        // A nonzero code is reported to the session as text, and no result is
                        // delivered.
                        if (code != 0)
                        {
                            connector.NotifyErrorOccured($"code {code}: {jsonInfo.GetNamedString("msg", "")}");
                            return;
                        }
                        JsonArray ja = jsonInfo.GetNamedArray("data", new JsonArray());
                        string originContent = "", translateContent = "";
                        // If several entries share a data_type, the last one wins; a kind that is
                        // missing stays an empty string.
                        foreach (var item in ja)
                        {
                            JsonObject jo = item.GetObject();
                            string dataType = jo.GetNamedString("data_type", "");
                            if (dataType == "asr")
                            {
                                originContent = jo.GetNamedString("data", "");
                            }
                            else if (dataType == "translate")
                            {
                                translateContent = jo.GetNamedString("data", "");
                            }
                        }
                        // Final results are always delivered, and they raise ResponseSeq if they
                        // are newer. Interim results are delivered only when newer than anything
                        // seen. For example, with ResponseSeq 3 an interim seq 3 is dropped, while
                        // seq 4 is delivered and sets ResponseSeq to 4. A later final seq 2 is
                        // still delivered, and ResponseSeq stays 4.
                        if (isFinal)
                        {
                            if (connector.ResponseSeq < seq)
                            {
                                connector.ResponseSeq = seq;
                            }
                            connector.NotifySliceRecongnized(originContent, translateContent);
                        }
                        else
                        {
                            if (connector.ResponseSeq < seq)
                            {
                                connector.NotifySliceRecongnizing(originContent, translateContent);
                                connector.ResponseSeq = seq;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Diagnostics.Debug.WriteLine($"VoiceToTextService WebSocketClientEx_MessageReceived exception {e}");
            }
        }

        /// <summary>
        /// Removing an unknown ID has no effect; the connection is torn down only when the
        /// dictionary ends up empty. Setting Stoped first means the disconnect that follows does
        /// not start a reconnect, and the send loop exits on its next pass.
        /// </summary>
        public void StopSession(VoiceToTextSessionConnector voiceToTextSessionConnector)
        {
            bool lastSession = false;
            lock (dictionaryLocker)
            {
                if (SessionDictionary.ContainsKey(voiceToTextSessionConnector.SessionID))
                {
                    SessionDictionary.Remove(voiceToTextSessionConnector.SessionID);
                }
                if (SessionDictionary.Count == 0)
                {
                    lastSession = true;
                }
            }
            if (lastSession)
            {
                State = StateEnum.Stoped;
                StopWebSocketConnect();
            }
        }
        void StopWebSocketConnect()
        {
            // The field is cleared before teardown so the send loop sees null and skips sending;
            // the old client is shut down on the thread pool. Its event handlers stay attached, so
            // a later Disconnected from it still reaches the handler, which ignores it unless
            // State is Working.
            var temp = wscEx;
            wscEx = null;
            Task.Run(() =>
            {
                temp?.Uninit();
                temp = null;
            });
        }


        /// <summary>
        /// Only appends to the session's buffer under the lock; the send loop picks the bytes up on
        /// its next pass. Audio for a stopped or unknown session is discarded.
        /// </summary>
        public void SendPcm(VoiceToTextSessionConnector connector, byte[] pcm)
        {
            lock (dictionaryLocker)
            {
                if (!SessionDictionary.ContainsKey(connector.SessionID))
                {
                    return;
                }
                connector.Data.AddRange(pcm);
            }
        }

        /// <summary>
        /// Every 100 ms, it turns each non-empty session buffer into one request while holding the
        /// lock. It then sends the requests after releasing the lock, so SendPcm is not held up by
        /// network waits. It breaks out once no sessions remain.
        /// </summary>
        async void SendPcmTask()
        {
            while (true)
            {
                var requests = new List<(JsonObject jo, string reqId, long seq)>();
                lock (dictionaryLocker)
                {
                    if (SessionDictionary.Count == 0)
                    {
                        break;
                    }
                    foreach (var item in SessionDictionary)
                    {
                        if (item.Value.Data.Count != 0)
                        {
                            JsonObject jo = new JsonObject();
                            jo.Add("cmd", JsonValue.CreateNumberValue(0));
                            jo.Add("product", JsonValue.CreateNumberValue(6201));
                            jo.Add("seq", JsonValue.CreateNumberValue(seq));
                            seq++;
                            JsonObject http = new JsonObject();
                            http.Add("method", JsonValue.CreateStringValue("post"));
                            http.Add("path", JsonValue.CreateStringValue("/xwopenapi/interpretation"));
                            // FromChinese sets the direction: source zh is translated to en, and
                            // source en to zh. Without translation, the translate part of the
                            // query stays empty.
                            string from_lang = item.Value.FromChinese ? "zh" : "en";
                            string translate ="";
                            if (item.Value.UseTranslate)
                            {
                                translate = "&open_trans=1&now_notify=0&to_lang=" + (item.Value.FromChinese ? "en" : "zh");
                            }
                            // Seq++ writes the per-session counter and then advances it, so a
                            // session's requests carry 0, 1, 2 and so on. The session ID comes
                            // from the dictionary key, which reflects any ResetSessionID.
                            http.Add("query", JsonValue.CreateStringValue($"voice_file_type=1&voice_encode_type=1&result_type=1&interim_results=1&seq={item.Value.Seq++}&session_id={item.Key}&from_lang={from_lang}{translate}"));
                            JsonObject header = new JsonObject();
                            header.Add("Host", JsonValue.CreateStringValue("xwcloudapi.weixin.qq.com"));
                            header.Add("Ticket", JsonValue.CreateStringValue(token));
                            string reqId = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 15);
                            header.Add("RequestID", JsonValue.CreateStringValue(reqId));
                            http.Add("header", header);
                            jo.Add("http", http);
                            string content = Convert.ToBase64String(item.Value.Data.ToArray());
                            // Clearing inside the lock means bytes appended later go into the next
                            // request, and no bytes are sent twice.
                            item.Value.Data.Clear();

                            jo.Add("content", JsonValue.CreateStringValue(content));
                            requests.Add((jo, reqId, seq));
                        }
                    }
                }
                foreach (var request in requests)
                {
                    Diagnostics.Debug.WriteLine($"VoiceToTextService Send begin.seq={request.seq} reqid={request.reqId}");
                    // When wscEx is null, as between teardown and a new connection, the lambda
                    // awaits an already completed task and this request is not sent.
                    IXVEVO.UtilsLib.ITaskAwaiter awaiter = IXVEVO.UtilsLib.TaskAwaiterHelper.GetTaskAwaiter(async () =>
                    {
                        await (wscEx?.SendAsync(Encoding.Default.GetBytes(request.jo.ToString()).ToList(), WebSocketMessageType.Text) ?? Task.CompletedTask);
                    });
                    awaiter.Await();
                    ((IDisposable)awaiter).Dispose();
                    Diagnostics.Debug.WriteLine($"VoiceToTextService Send end.seq={request.seq} reqid={request.reqId}");
                }
                await Task.Delay(100);
            }
        }
    }

    /// <summary>
    /// Per-session handle given to callers. It holds the language options, the pending PCM buffer
    /// filled by SendPcm, and the events the service raises from its receive thread.
    /// </summary>
    public class VoiceToTextSessionConnector
    {
        internal bool UseTranslate { get; private set; }
        internal bool FromChinese { get; private set; } = true;
        internal List<byte> Data { get; } = new List<byte>();
        internal VoiceToTextSessionConnector(bool fromChinese, bool useTranslate)
        {
            this.FromChinese = fromChinese;
            this.UseTranslate = useTranslate;
        }
        internal void NotifyErrorOccured(string error)
        {
            ErrorOccured?.Invoke(error);
        }
        public event Action<string> ErrorOccured;
        internal void NotifySliceRecongnizing(string origin, string translate)
        {
            SliceRecongnizing?.Invoke(origin, translate);
        }

        public event Action<string, string> SliceRecongnizing;
        internal void NotifySliceRecongnized(string origin, string translate)
        {
            SliceRecongnized?.Invoke(origin, translate);
        }

        public event Action<string, string> SliceRecongnized;

        public string SessionID { get; internal set; }
        /// <summary>
        /// Seq numbers this session's outgoing requests; ResponseSeq is the highest result seq seen
        /// and is used to drop stale interim results. Both are reset on reconnect and on an ID
        /// reset.
        /// </summary>
        internal long Seq { get; set; } = 0;
        internal long ResponseSeq { get; set; } = 0;
    }
}
