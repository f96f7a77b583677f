using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace RCONPlugin
{
    class LogPacket
    {
        public string Message;
        public LogPacket(byte[] packet) {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(packet)))
            {
                // Remove the header
                reader.ReadBytes(7);
                // Get the message length
                int MessageLength = (int)reader.BaseStream.Length - 9;
                if (MessageLength < 0)
                {
                    Message = "";
                    return;
                }
                // Read the ASCII bytes
                var asciiBytes = reader.ReadBytes(MessageLength);
                // Convert to a string
                Message = System.Text.Encoding.ASCII.GetString(asciiBytes);
            }
        }
    }
    public class UDPlogger : IDisposable
    {
        UdpClient listener;
        bool listening, disposed;
        public int ListeningPort {
            get;
            private set;
        }
        public IPAddress ListeningIP {
            get;
            private set;
        }
        public UDPlogger(IPAddress ListenAddress = null) {
            ListeningIP = ListenAddress ?? IPAddress.Loopback;
            ListeningIP = ListeningIP.Equals(IPAddress.Any) ? IPAddress.Loopback : ListeningIP;
            listener = new UdpClient(new IPEndPoint(ListeningIP, 0));
            ListeningPort = ((IPEndPoint)listener.Client.LocalEndPoint).Port;


        }
        public event EventHandler<string> MessageReceived;

        public async void Listen() {
            if (listening)
                return;
            listening = true;
            while (listening) {

                // Grab the packet; closing the listener (Dispose stops listening first) or a socket
                // error ends the pending receive with an exception, and then Listen ends quietly
                UdpReceiveResult data;
                try {
                    data = await listener.ReceiveAsync();
                }
                catch (Exception) {
                    listening = false;
                    return;
                }
                // Parse the data
                LogPacket packet = new LogPacket(data.Buffer);

                // Tell listeners a log message was received
                MessageReceived?.Invoke(this, packet.Message.Trim());


            }
        }
        protected virtual void Dispose(bool disposing) {
            if (disposed)
                return;

            if (disposing) {
                listening = false;
                listener.Close();
                listener = null;
                ListeningPort = 0;
                ListeningIP = null;
                this.MessageReceived = null;
            }

            disposed = true;
        }

        public void Dispose() {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
