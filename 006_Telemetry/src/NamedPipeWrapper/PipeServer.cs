using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Telemetry.NamedPipeWrapper
{
    /// <summary>
    /// A named pipe server that takes one client at a time and raises MessageReceived for each message the client sends.
    /// A message is its type (Int32), the length of its body (Int32) and the body: the message object as UTF-8 JSON.
    /// </summary>
    public class PipeServer<T> where T : struct
    {
        private readonly string name;
        private readonly PipeDirection direction;
        private volatile bool running;
        private Thread thread;

        public PipeServer(string name, PipeDirection direction)
        {
            this.name = name;
            this.direction = direction;
        }

        public event EventHandler<MessageReceivedEventArgs<T>> MessageReceived;

        /// <summary>The pipe of the current client.</summary>
        public NamedPipeServerStream ServerStream { get; private set; }

        public void Start()
        {
            running = true;
            thread = new Thread(Serve) { IsBackground = true, Name = "PipeServer " + name };
            thread.Start();
        }

        /// <summary>Stops serving: the current client is disconnected.</summary>
        public void Stop()
        {
            running = false;
            NamedPipeServerStream stream = ServerStream;
            if (stream != null && !stream.IsConnected)
            {
                // Wakes the server that waits for a client (Mono ignores a cancelled wait).
                using (var wake = new NamedPipeClientStream(".", name, PipeDirection.InOut))
                {
                    wake.Connect(1000);
                }
            }
            else if (stream != null)
            {
                stream.Dispose();
            }
            thread.Join();
        }

        /// <summary>Sends a message to the current client.</summary>
        public void Send(T type, object message)
        {
            MessageReceivedEventArgs<T>.Write(ServerStream, type, message);
        }

        private void Serve()
        {
            while (running)
            {
                using (ServerStream = new NamedPipeServerStream(name, direction, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    try
                    {
                        ServerStream.WaitForConnection();
                        MessageReceivedEventArgs<T> message;
                        while (running && (message = MessageReceivedEventArgs<T>.Read(ServerStream)) != null)
                        {
                            MessageReceived?.Invoke(this, message);
                        }
                    }
                    catch (IOException e)
                    {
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

    /// <summary>
    /// A message received on a pipe: its type and its body.
    /// </summary>
    public class MessageReceivedEventArgs<T> : EventArgs where T : struct
    {
        private readonly string message;

        public MessageReceivedEventArgs(T messageType, string message)
        {
            MessageType = messageType;
            this.message = message;
        }

        public T MessageType { get; private set; }

        /// <summary>The message's body (JSON).</summary>
        public string GetMessage()
        {
            return message;
        }

        /// <summary>The message object of a body.</summary>
        public static TMsg Deserialize<TMsg>(string body)
        {
            return JsonConvert.DeserializeObject<TMsg>(body);
        }

        /// <summary>Writes a message to a pipe.</summary>
        public static void Write(Stream stream, T messageType, object message)
        {
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            var frame = new MemoryStream();
            var writer = new BinaryWriter(frame);
            writer.Write(Convert.ToInt32(messageType));
            writer.Write(body.Length);
            writer.Write(body);
            stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
            stream.Flush();
        }

        /// <summary>Reads the next message from a pipe; null when the other end closed it.</summary>
        public static MessageReceivedEventArgs<T> Read(Stream stream)
        {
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
