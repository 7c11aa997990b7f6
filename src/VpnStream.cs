using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace IxneVio
{
    /// <summary>
    /// The tunnel to one server: frames over TCP, each a 2-byte big-endian length and then the
    /// encrypted type byte and payload. The hello opens with the plain 8-byte session id, so the
    /// server can find the key. Each direction has its own ChaCha20 keystream: the server's nonce
    /// has its first byte flipped.
    /// </summary>
    public class VpnStream
    {
        public const byte HELLO = 1;
        public const byte ACCEPT = 2;
        public const byte DATA = 3;
        public const byte KEEPALIVE = 4;
        public const byte KEEPALIVE_REPLY = 5;
        public const byte EVENT = 6;

        private const int ConnectTimeout = 5000;

        private readonly TcpClient tcp;
        private readonly NetworkStream net;
        private readonly object sendLock = new object();
        private IStreamCipher sendCipher;
        private IStreamCipher receiveCipher;
        private volatile bool open = true;

        private VpnStream(TcpClient tcp)
        {
            this.tcp = tcp;
            this.net = tcp.GetStream();
        }

        /// <summary>
        /// Opens TCP to "host:port"; null when the server can't be reached.
        /// </summary>
        public static VpnStream Connect(String server)
        {
            if (String.IsNullOrEmpty(server))
            {
                return null;
            }
            int colon = server.LastIndexOf(':');
            TcpClient tcp = new TcpClient();
            try
            {
                if (tcp.ConnectAsync(server.Substring(0, colon), int.Parse(server.Substring(colon + 1))).Wait(ConnectTimeout))
                {
                    tcp.NoDelay = true;
                    return new VpnStream(tcp);
                }
            }
            catch (AggregateException)
            {
            }
            tcp.Close();
            return null;
        }

        /// <summary>
        /// Sends the hello with the session and username under the key; true once the server
        /// accepts, which it can only do with the same key.
        /// </summary>
        public bool Handshake(UInt64 sessionId, String session, String username, byte[] key, byte[] nonce)
        {
            sendCipher = cipher(key, nonce, 0);
            receiveCipher = cipher(key, nonce, 1);
            byte[] id = BitConverter.GetBytes(sessionId);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(id);
            }
            try
            {
                net.Write(id, 0, id.Length);
                Send(HELLO, Encoding.UTF8.GetBytes(session + "\n" + username));
                tcp.ReceiveTimeout = ConnectTimeout;
                byte[] payload;
                bool accepted = Receive(out payload) == ACCEPT;
                tcp.ReceiveTimeout = 0;
                return accepted;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static IStreamCipher cipher(byte[] key, byte[] nonce, byte direction)
        {
            byte[] iv = (byte[])nonce.Clone();
            iv[0] ^= direction;
            ChaCha7539Engine engine = new ChaCha7539Engine();
            engine.Init(true, new ParametersWithIV(new KeyParameter(key), iv));
            return engine;
        }

        public bool IsOpen
        {
            get { return open && tcp.Connected; }
        }

        public void SendData(byte[] packet)
        {
            Send(DATA, packet);
        }

        /// <summary>
        /// A keep-alive; with reply true the server answers it.
        /// </summary>
        public void SendKeepAlive(bool reply)
        {
            try
            {
                Send(KEEPALIVE, new byte[] { (byte)(reply ? 1 : 0) });
            }
            catch (IOException)
            {
            }
        }

        private void Send(byte type, byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 3];
            frame[0] = (byte)((payload.Length + 1) >> 8);
            frame[1] = (byte)(payload.Length + 1);
            byte[] plain = new byte[payload.Length + 1];
            plain[0] = type;
            Buffer.BlockCopy(payload, 0, plain, 1, payload.Length);
            lock (sendLock)
            {
                sendCipher.ProcessBytes(plain, 0, plain.Length, frame, 2);
                try
                {
                    net.Write(frame, 0, frame.Length);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    open = false;
                    throw new IOException("tunnel closed", e);
                }
            }
        }

        /// <summary>
        /// Blocks for the next frame and returns its type; IOException once the tunnel is closed.
        /// </summary>
        public byte Receive(out byte[] payload)
        {
            try
            {
                byte[] length = readFully(2);
                byte[] plain = readFully((length[0] << 8) | length[1]);
                receiveCipher.ProcessBytes(plain, 0, plain.Length, plain, 0);
                payload = new byte[plain.Length - 1];
                Buffer.BlockCopy(plain, 1, payload, 0, payload.Length);
                return plain[0];
            }
            catch (Exception e)
            {
                open = false;
                if (e is IOException)
                {
                    throw;
                }
                throw new IOException("tunnel closed", e);
            }
        }

        private byte[] readFully(int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int n = net.Read(buffer, done, count - done);
                if (n <= 0)
                {
                    throw new IOException("tunnel closed");
                }
                done += n;
            }
            return buffer;
        }

        public void Close()
        {
            open = false;
            tcp.Close();
        }
    }
}
