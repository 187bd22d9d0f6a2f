/*
 * Frames JSON messages over a WebSocket. Each logical message goes out as two text messages: a
 * HeadOfMessage header with the type name and body byte count, then the UTF-8 JSON body. Sending
 * serializes whole header-body pairs so concurrent callers cannot interleave. Receiving reads a
 * header into a fixed buffer, then a body sized from that header. Subclasses must call
 * ReceiveHeader before ReceiveBody for each message and use Convertor to deserialize the body.
 * Every receive is time-limited, and a close frame is acknowledged and then turned into an
 * exception.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static Garrera.Gateway.CloudContracts.SocketFrames;
using Garrera.Gateway.CloudIntegration.Extensions;
using Newtonsoft.Json;

namespace Garrera.Gateway.CloudIntegration.Protocols
{

    public class BaseProtocol
    {
        /// <summary>
        /// A registered handler entry. AsyncCall receives the raw body plus the entry itself, so it
        /// can read the request and result type names when building its reply.
        /// </summary>
        protected class RemoteCall
        {
            internal Func<byte[], RemoteCall, Task> AsyncCall { get; set; }
            internal string ResultTypeName { get; set; }

            public string RequestTypeName { get; set; }
        }
        protected readonly WebSocket _socket;

        /// <summary>
        /// Reused for every header, so header receives must not overlap, and header JSON is
        /// expected to fit in 512 bytes.
        /// </summary>
        readonly byte[] _headbuffer = new byte[512];

        /// <summary>
        /// Segments waiting to be written. The _sending flag marks that a drain loop is already
        /// writing them.
        /// </summary>
        private readonly ConcurrentQueue<ArraySegment<byte>> _sendQueue = new ConcurrentQueue<ArraySegment<byte>>();
        private readonly CancellationToken _websocketCloseCancellationToken;
        /// <summary>
        /// Set at construction and refreshed only when a body has been received; outgoing sends do
        /// not change it.
        /// </summary>
        private DateTime _lastCommunication;
        protected ISimpleMonitor _monitor;
        private bool _sending;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly int _websocketReceiveTimeoutInSeconds;

        public BaseProtocol(WebSocket socket, CancellationToken websocketCloseCancellationToken, int websocketReceiveTimeoutInSeconds, ISimpleMonitor monitor = null)
        {
            _socket = socket;
            _websocketCloseCancellationToken = websocketCloseCancellationToken;
            _lastCommunication = DateTime.UtcNow;
            _monitor = monitor;
            _websocketReceiveTimeoutInSeconds = websocketReceiveTimeoutInSeconds;
        }

        public CancellationToken CancellationToken => _websocketCloseCancellationToken;
        public TimeSpan TimeSinceLastCommunication => DateTime.UtcNow - _lastCommunication;

        /// <summary>
        /// Uses the short type name as the command. This is the name BocasProtocol.Receive&lt;T&gt;
        /// and ProxyProtocol handler lookup compare against.
        /// </summary>
        public async Task Send<T>(T payload)
        {
            await Send(typeof(T).Name, payload);
        }

        public async Task Send<T>(string command, T payload)
        {
            // If serialization throws, the exception is discarded and an empty body is sent with a
            // header whose MessageSize is 0.
            var jsonBody = "";
            try
            {
                jsonBody = JsonConvert.SerializeObject(payload);
            }
            catch (Exception)
            {
            }
            var bodybuffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(jsonBody));

            // MessageSize counts UTF-8 bytes, not characters. For example, {"A":1} is 7 bytes, and
            // a body containing é counts 2 bytes for that character.
            var head = new HeadOfMessage
            {
                MessageType = command,
                MessageSize = bodybuffer.Count,
            };
            var headJson = JsonConvert.SerializeObject(head);
            var headbuffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(headJson));

            // Holding the lock across both queued sends keeps a header and its own body adjacent
            // on the wire.
            await _sendLock.WaitAsync();
            try
            {
                await QueuedSend(headbuffer);
                await QueuedSend(bodybuffer);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Enqueues the segment and drains the queue unless a drain is already running, in which
        /// case that loop sends it.
        /// </summary>
        private async Task QueuedSend(ArraySegment<byte> body)
        {
            _sendQueue.Enqueue(body);
            if (_sending)
            {
                return;
            }

            _sending = true;
            try
            {
                while (!_sendQueue.IsEmpty)
                {
                    ArraySegment<byte> msg;
                    if (_sendQueue.TryDequeue(out msg))
                    {
                        await DirectSend(msg);
                    }
                }
            }
            finally
            {
                // The flag is reset in finally, so a failed send does not block later drains.
                // Segments still queued after a failure are sent by the next call.
                _sending = false;
            }
        }

        /// <summary>
        /// Each segment is sent as one complete text message (endOfMessage true), so the receiver
        /// sees the header and the body as separate WebSocket messages.
        /// </summary>
        private async Task DirectSend(ArraySegment<byte> body)
        {
            ThrowIfNotOpen();
            try
            {
                await _socket.SendAsync(body, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException exception)
            {
                // Socket-level failures are rethrown as SocketNotOpenException carrying the socket
                // state at that moment.
                throw new SocketNotOpenException($"Socket aborted, state {_socket.State}", exception);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void ThrowIfNotOpen()
        {
            if (_socket.State != WebSocketState.Open)
            {
                throw new SocketNotOpenException($"Socket in unexpected state {_socket.State}");
            }
        }

        /// <summary>
        /// Reads one whole WebSocket message into the buffer, appending fragments at a growing
        /// offset until EndOfMessage, and returns the total bytes. Each ReceiveAsync call gets its
        /// own timeout, so a message in several fragments can take longer than one timeout period
        /// overall.
        /// </summary>
        private async Task<int> ReceiveWatched(byte[] buffer)
        {
            ThrowIfNotOpen();
            try
            {
                int receivedBytes = 0;
                int offset = 0;
                WebSocketReceiveResult result;
                do
                {
                    var bodySegment = new ArraySegment<byte>(buffer, offset, buffer.Length - offset);

                    // On timeout this throws TaskTimedOutException, which passes through the
                    // OperationCanceledException catch below unchanged.
                    result = await _socket.ReceiveAsync(bodySegment, CancellationToken.None).WithTimeout(_websocketReceiveTimeoutInSeconds);

                    switch (result.MessageType)
                    {
                        // A close frame from the other side is answered with a normal close, then
                        // reported to the caller as SocketClosedByRemotePartyException.
                        case WebSocketMessageType.Close:
                            await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "ACK close", CancellationToken.None);
                            throw new SocketClosedByRemotePartyException(result.CloseStatus, result.CloseStatusDescription);

                        // Only text fragments advance the offset and the byte count.
                        case WebSocketMessageType.Text:
                            offset += result.Count;
                            receivedBytes += result.Count;
                            break;
                    }

                } while (!result.EndOfMessage);
                return receivedBytes;
            }

            catch(WebSocketException exception)
            {
                throw new SocketNotOpenException($"Socket aborted, state {_socket.State}", exception);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;

            }
        }

        protected async Task<HeadOfMessage> ReceiveHeader()
        {
            var bytesReceived = await ReceiveWatched(_headbuffer);
            return JsonConvert.DeserializeObject<HeadOfMessage>(Encoding.UTF8.GetString(_headbuffer, 0, bytesReceived));
        }

        /// <summary>
        /// The buffer is sized exactly from the header's MessageSize. If the header says 7 and only
        /// 5 bytes arrive, a ProtocolErrorException is thrown.
        /// </summary>
        protected async Task<byte[]> ReceiveBody(HeadOfMessage header)
        {
            var buffer = new byte[header.MessageSize];
            var receivedBytes = await ReceiveWatched(buffer);
            // The timestamp is updated before the size check, so a body with the wrong length
            // still counts as communication.
            _lastCommunication = DateTime.UtcNow;
            if (receivedBytes != header.MessageSize)
            {
                throw new ProtocolErrorException($"Protocol error, bytes expected to receive {header.MessageSize} actual received {receivedBytes}");
            }
            return buffer;
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and deserializes them with Json.NET. Exceptions from
        /// deserialization reach the caller unchanged.
        /// </summary>
        protected static T Convertor<T>(byte[] body)
        {
            var jsonBody = Encoding.UTF8.GetString(body, 0, body.Length);
            try
            {
                return JsonConvert.DeserializeObject<T>(jsonBody);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// True only while the socket reports Open and the close token has not been cancelled.
        /// </summary>
        public bool IsOpen()
        {
            if (_socket.State != WebSocketState.Open)
            {
                return false;
            }
            if (_websocketCloseCancellationToken.IsCancellationRequested)
            {
                return false;
            }

            return true;
        }
    }
}
