/*
 * Wraps one ClientWebSocket connection. Init connects and starts a background receive loop that
 * joins frames into whole messages and raises MessageReceived; the loop raises Disconnected once
 * it ends. A failed send also raises Disconnected, and losing network access tears the socket down
 * through Uninit. The inited flag makes repeated Init or Uninit calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;

namespace VoiceToTextLib
{
    class WebSocketClientEx
    {
        public delegate void MessageReceivedHandler(byte[] message, WebSocketMessageType messageType);
        public event MessageReceivedHandler MessageReceived;
        public event Action Disconnected;


        bool inited = false;
        private ClientWebSocket clientWebSocket;
        /// <summary>
        /// Counts both internet and local-only access as usable; a missing connection profile
        /// counts as no access.
        /// </summary>
        bool CanAccess()
        {
            var conection = NetworkInformation.GetInternetConnectionProfile();
            if (conection != null)
            {
                Diagnostics.Debug.WriteLine($"NetworkConnectivityLevel is {conection.GetNetworkConnectivityLevel()}");
            }
            else
            {
                Diagnostics.Debug.WriteLine("NetworkConnectivity profile is null");
            }
            return conection != null && (conection.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess || conection.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.LocalAccess);
        }
        public async Task Init(string url)
        {
            if (inited)
            {
                return;
            }
            clientWebSocket = new ClientWebSocket();
            NetworkInformation.NetworkStatusChanged += NetworkInformation_NetworkStatusChanged;
            // inited becomes true only after the connect succeeds and the receive loop has
            // started; if ConnectAsync throws, SendAsync keeps refusing to send.
            await clientWebSocket.ConnectAsync(new Uri(url), CancellationToken.None);
            OpenReceivedTask();
            inited = true;
        }
        private void NetworkInformation_NetworkStatusChanged(object sender)
        {
            if (!CanAccess())
            {
                // Disposing the socket ends the receive loop, which then raises Disconnected and
                // starts the service's reconnect.
                Uninit();
            }
        }
        public void Uninit()
        {
            if (!inited)
            {
                return;
            }
            clientWebSocket?.Dispose();
            NetworkInformation.NetworkStatusChanged -= NetworkInformation_NetworkStatusChanged;
            clientWebSocket = null;
            inited = false;
        }


        /// <summary>
        /// Copies the buffer and sends it as one complete message. On an uninitialized client it
        /// only logs; a send failure raises Disconnected instead of throwing.
        /// </summary>
        public async Task SendAsync(List<byte> buffer, WebSocketMessageType messageType)
        {
            if(!inited)
            {
                Diagnostics.Debug.WriteLine($"clientWebSocket.SendAsync fail:not inited");

                return;
            }
            try
            {
                await clientWebSocket.SendAsync(new ArraySegment<byte>(buffer.ToArray()), messageType, true, CancellationToken.None);
            }
            catch(Exception e)
            {
                Diagnostics.Debug.WriteLine($"clientWebSocket.SendAsync fail:" + e.Message);
                Disconnected?.Invoke();
            }
        }
        private void OpenReceivedTask()
        {
            Task.Run(async () =>
            {
                try
                {
                    List<byte> bufferFinally = new List<byte>();
                    while (clientWebSocket != null && clientWebSocket.State == WebSocketState.Open)
                    {
                        // Reads in 1024-byte chunks and collects them until EndOfMessage. For
                        // example, a 2500-byte message arrives as chunks of 1024, 1024 and 452
                        // bytes and is raised once as 2500 bytes.
                        byte[] buffer = new byte[1024];
                        WebSocketReceiveResult wsrr = await clientWebSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        byte[] temp = new byte[wsrr.Count];
                        Array.Copy(buffer, temp, wsrr.Count);
                        bufferFinally.AddRange(temp);
                        if (wsrr.EndOfMessage)
                        {
                            MessageReceived?.Invoke(bufferFinally.ToArray(), wsrr.MessageType);
                            bufferFinally.Clear();
                        }
                    }
                }
                catch (Exception e)
                {
                    Diagnostics.Debug.WriteLine($"clientWebSocket.recv fail:" + e.Message);
                }
                // Raised however the loop ends, whether the socket stopped being open or a receive
                // threw.
                Disconnected?.Invoke();
            });
        }
    }
}
