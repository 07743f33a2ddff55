/*
 * Serves one client at a time over a named pipe on a background thread: the worker creates a
 * single-instance server stream, waits for a client, raises MessageReceived for each framed
 * message read, then starts a new stream once the client leaves. Stop coordinates with the worker
 * through _stopLock and the published ServerStream, and Send writes a frame to that stream from
 * the caller's thread.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Telemetry.NamedPipeWrapper
{
    public class PipeServer<T> where T : struct
    {
        private readonly string _name;
        private readonly PipeDirection _direction;
        private volatile bool _running;
        private Thread _thread;
        private readonly object _stopLock = new object();

        public PipeServer(string name, PipeDirection direction)
        {
            _name = name;
            _direction = direction;
        }

        public event EventHandler<MessageReceivedEventArgs<T>> MessageReceived;

        public NamedPipeServerStream ServerStream { get; private set; }

        public void Start()
        {
            _running = true;
            _thread = new Thread(Serve) { IsBackground = true, Name = "PipeServer " + _name };
            _thread.Start();
        }

        public void Stop()
        {
            NamedPipeServerStream stream;
            // The worker publishes a server stream only while running: one seen here is waited on or served, and is ended below.
            lock (_stopLock)
            {
                _running = false;
                stream = ServerStream;
            }
            if (stream != null && !stream.IsConnected)
            {
                // Wakes the server that waits for a client (Mono ignores a cancelled wait).
                using (var wake = new NamedPipeClientStream(".", _name, PipeDirection.InOut))
                {
                    // If the worker is blocked in WaitForConnection, this connection releases it;
                    // it then sees _running false and leaves.
                    wake.Connect(1000);
                }
            }
            else if (stream != null)
            {
                // A connected stream is disposed so the worker's blocking Read fails with
                // ObjectDisposedException or IOException, both caught.
                stream.Dispose();
            }
            _thread.Join();
        }

        public void Send(T type, object message)
        {
            MessageReceivedEventArgs<T>.Write(ServerStream, type, message);
        }

        private void Serve()
        {
            while (_running)
            {
                using (var stream = new NamedPipeServerStream(_name, _direction, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    lock (_stopLock)
                    {
                        if (!_running)
                        {
                            break;
                        }
                        // Publishing under the lock means Stop either sees this stream or has
                        // already cleared _running, caught by the check above.
                        ServerStream = stream;
                    }
                    try
                    {
                        ServerStream.WaitForConnection();
                        MessageReceivedEventArgs<T> message;
                        // Read returns null when the client closes between messages, which ends
                        // this session and loops to a fresh stream.
                        while (_running && (message = MessageReceivedEventArgs<T>.Read(ServerStream)) != null)
                        {
                            // Handlers run synchronously on the worker, so a slow handler delays
                            // the next read.
                            MessageReceived?.Invoke(this, message);
                        }
                    }
                    catch (IOException e)
                    {
                        // Includes a pipe closed mid-message (EndOfStreamException is an
                        // IOException); the worker goes on with a new stream.
                        System.Diagnostics.Trace.WriteLine("PipeServer: client lost: " + e.Message);
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
            ServerStream = null;
        }
    }

    public class MessageReceivedEventArgs<T> : EventArgs where T : struct
    {
        private readonly string _message;

        public MessageReceivedEventArgs(T messageType, string message)
        {
            MessageType = messageType;
            _message = message;
        }

        public T MessageType { get; private set; }

        public string GetMessage()
        {
            return _message;
        }

        public static TMsg Deserialize<TMsg>(string body)
        {
            return JsonConvert.DeserializeObject<TMsg>(body);
        }

        // A message is its type (Int32), its body's length (Int32) and the body, the message as UTF-8 JSON.
        public static void Write(Stream stream, T messageType, object message)
        {
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            var frame = new MemoryStream();
            var writer = new BinaryWriter(frame);
            writer.Write(Convert.ToInt32(messageType));
            // Example: type 2 with body {} gives 02 00 00 00, 02 00 00 00, 7B 7D: ten bytes,
            // integers little-endian.
            writer.Write(body.Length);
            writer.Write(body);
            // Header and body are built in memory and sent with one Write; GetBuffer can exceed
            // the data, hence the length bound.
            stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
            stream.Flush();
        }

        public static MessageReceivedEventArgs<T> Read(Stream stream)
        {
            // Any short read in the header, even partway, yields null, treated as a clean end.
            byte[] header = ReadFully(stream, 8);
            if (header == null)
            {
                return null;
            }
            byte[] body = ReadFully(stream, BitConverter.ToInt32(header, 4));
            if (body == null)
            {
                throw new EndOfStreamException("The pipe closed within a message");
            }
            return new MessageReceivedEventArgs<T>((T)Enum.ToObject(typeof(T), BitConverter.ToInt32(header, 0)), Encoding.UTF8.GetString(body));
        }

        private static byte[] ReadFully(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                // Read may return fewer bytes than asked, so it loops until count; 0 means the
                // stream ended, and a count of 0 gives an empty array at once.
                n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return null;
                }
            }
            return buffer;
        }
    }
}
