/*
 * Holds one WebSocket, with the Authorization header set at construction. After Connect finishes
 * the handshake, a background task reads frames, joins them into whole messages, logs each one and
 * hands text messages to MessageHandler as EventDto. A Close frame ends reading silently, and any
 * exception ends it with a log line. Nothing reconnects, and IsConnected only reflects the
 * socket's open state.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Device.Graph.Client
{
    public class GraphWsClient : IDisposable
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly string _url;
        private readonly Action<string> _log;

        public GraphWsClient(string authorization, string url, Action<string> log)
        {
            // ClientWebSocket options can only be changed before ConnectAsync and throw
            // afterwards, which is why the header is set here.
            _socket.Options.SetRequestHeader("Authorization", authorization);
            _url = url;
            _log = log;
        }

        public Action<EventDto> MessageHandler { get; set; }

        public bool IsConnected => _socket.State == WebSocketState.Open;

        public async Task Connect()
        {
            await _socket.ConnectAsync(new Uri(_url), CancellationToken.None);
            // Fire-and-forget: Connect returns as soon as the handshake completes, while receiving
            // continues on its own task.
            _ = Task.Run(Receive);
        }

        private async Task Receive()
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    // Chunks are gathered until EndOfMessage, so a 20000-byte message read as
                    // 8192, 8192 and 3616 bytes is decoded once. This keeps multi-byte UTF-8
                    // characters that are split across chunks intact.
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;

                    var text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    _log(text);
                    if (result.MessageType == WebSocketMessageType.Text)
                        MessageHandler?.Invoke(JsonConvert.DeserializeObject<EventDto>(text));
                }
            }
            catch (Exception e)
            {
                _log("Websocket closed: " + e.Message);
            }
        }

        public void Dispose()
        {
            _socket.Dispose();
        }
    }
}
