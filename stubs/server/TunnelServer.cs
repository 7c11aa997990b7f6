// Stand-in for one of the service's tunnel servers, on loopback. It checks each hello against the
// sessions the API handed out, answers keep-alives and ICMP echo requests to the tunnel gateway,
// logs other traffic, and sends event codes to its tunnels when asked. Frames: a 2-byte length,
// then the type byte and payload under ChaCha20; the server's direction flips the nonce's first
// byte.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace StubServer
{
    public class TunnelServer
    {
        private const byte HELLO = 1, ACCEPT = 2, DATA = 3, KEEPALIVE = 4, KEEPALIVE_REPLY = 5, EVENT = 6;

        private readonly String name;
        private readonly byte[] gateway;
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Dictionary<ulong, String[]> sessions = new Dictionary<ulong, String[]>();
        private readonly List<Tunnel> open = new List<Tunnel>();

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public TunnelServer(String name, String gateway)
        {
            this.name = name;
            this.gateway = IPAddress.Parse(gateway).GetAddressBytes();
            listener.Start();
            new Thread(accept) { IsBackground = true }.Start();
            Console.WriteLine("[tunnel {0}] listening on 127.0.0.1:{1}", name, Port);
        }

        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        public static int ClosedPort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void AddSession(ulong id, String session, String username, String key, String nonce)
        {
            lock (sessions)
            {
                sessions[id] = new[] { session, username, key, nonce };
            }
        }

        public int SendEvent(int code)
        {
            List<Tunnel> targets;
            lock (open)
            {
                targets = open.ToList();
            }
            foreach (Tunnel t in targets)
            {
                t.Send(EVENT, new[] { (byte)(code >> 24), (byte)(code >> 16), (byte)(code >> 8), (byte)code });
            }
            return targets.Count;
        }

        public void Stop()
        {
            listener.Stop();
            lock (open)
            {
                open.ForEach(t => t.Client.Close());
            }
        }

        private void accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        private void serve(TcpClient client)
        {
            Tunnel tunnel = null;
            try
            {
                NetworkStream net = client.GetStream();
                byte[] id = Tunnel.ReadFully(net, 8);
                ulong sessionId = id.Aggregate(0UL, (v, b) => (v << 8) | b);
                String[] s;
                lock (sessions)
                {
                    sessions.TryGetValue(sessionId, out s);
                }
                if (s == null)
                {
                    Console.WriteLine("[tunnel {0}] unknown session {1}, closed", name, sessionId);
                    return;
                }
                tunnel = new Tunnel(client, Encoding.ASCII.GetBytes(s[2]), hex(s[3]));
                byte[] payload;
                if (tunnel.Receive(out payload) != HELLO || Encoding.UTF8.GetString(payload) != s[0] + "\n" + s[1])
                {
                    Console.WriteLine("[tunnel {0}] hello refused for session {1}", name, sessionId);
                    return;
                }
                tunnel.Send(ACCEPT, new byte[0]);
                lock (open)
                {
                    open.Add(tunnel);
                }
                Console.WriteLine("[tunnel {0}] {1} connected", name, s[1]);
                while (true)
                {
                    byte type = tunnel.Receive(out payload);
                    if (type == KEEPALIVE)
                    {
                        Console.WriteLine("[tunnel {0}] keep-alive({1})", name, payload.Length > 0 && payload[0] == 1);
                        if (payload.Length > 0 && payload[0] == 1)
                        {
                            tunnel.Send(KEEPALIVE_REPLY, new byte[0]);
                        }
                    }
                    else if (type == DATA)
                    {
                        data(tunnel, payload);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
            finally
            {
                if (tunnel != null)
                {
                    lock (open)
                    {
                        if (open.Remove(tunnel))
                        {
                            Console.WriteLine("[tunnel {0}] tunnel closed", name);
                        }
                    }
                }
                client.Close();
            }
        }

        /// <summary>
        /// An ICMP echo request to the gateway is answered; other packets are only logged.
        /// </summary>
        private void data(Tunnel tunnel, byte[] p)
        {
            bool echo = p.Length >= 28 && (p[0] >> 4) == 4 && p[9] == 1 && p[20] == 8 && p.Skip(16).Take(4).SequenceEqual(gateway);
            Console.WriteLine("[tunnel {0}] packet {1} -> {2}, {3} bytes{4}", name, new IPAddress(p.Skip(12).Take(4).ToArray()),
                new IPAddress(p.Skip(16).Take(4).ToArray()), p.Length, echo ? ", ICMP echo request answered" : "");
            if (!echo)
            {
                return;
            }
            byte[] r = (byte[])p.Clone();
            Buffer.BlockCopy(p, 16, r, 12, 4);
            Buffer.BlockCopy(p, 12, r, 16, 4);
            int header = (p[0] & 0xF) * 4;
            r[header] = 0;
            r[10] = r[11] = 0;
            setChecksum(r, 0, header, 10);
            r[header + 2] = r[header + 3] = 0;
            setChecksum(r, header, r.Length - header, header + 2);
            tunnel.Send(DATA, r);
        }

        private static void setChecksum(byte[] b, int start, int length, int at)
        {
            uint sum = 0;
            for (int i = start; i < start + length; i += 2)
            {
                sum += (uint)((b[i] << 8) | (i + 1 < start + length ? b[i + 1] : 0));
            }
            while ((sum >> 16) != 0)
            {
                sum = (sum & 0xFFFF) + (sum >> 16);
            }
            b[at] = (byte)(~sum >> 8);
            b[at + 1] = (byte)~sum;
        }

        private static byte[] hex(String text)
        {
            return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(2 * i, 2), 16)).ToArray();
        }

        private class Tunnel
        {
            public readonly TcpClient Client;
            private readonly NetworkStream net;
            private readonly IStreamCipher receive, send;

            public Tunnel(TcpClient client, byte[] key, byte[] nonce)
            {
                Client = client;
                net = client.GetStream();
                receive = cipher(key, nonce, 0);
                send = cipher(key, nonce, 1);
            }

            private static IStreamCipher cipher(byte[] key, byte[] nonce, byte direction)
            {
                byte[] iv = (byte[])nonce.Clone();
                iv[0] ^= direction;
                ChaCha7539Engine engine = new ChaCha7539Engine();
                engine.Init(true, new ParametersWithIV(new KeyParameter(key), iv));
                return engine;
            }

            public static byte[] ReadFully(NetworkStream net, int count)
            {
                byte[] b = new byte[count];
                for (int done = 0, n; done < count; done += n)
                {
                    if ((n = net.Read(b, done, count - done)) <= 0)
                    {
                        throw new IOException("closed");
                    }
                }
                return b;
            }

            public byte Receive(out byte[] payload)
            {
                byte[] length = ReadFully(net, 2);
                byte[] plain = ReadFully(net, (length[0] << 8) | length[1]);
                receive.ProcessBytes(plain, 0, plain.Length, plain, 0);
                payload = plain.Skip(1).ToArray();
                return plain[0];
            }

            public void Send(byte type, byte[] payload)
            {
                byte[] plain = new[] { type }.Concat(payload).ToArray();
                byte[] frame = new byte[plain.Length + 2];
                frame[0] = (byte)(plain.Length >> 8);
                frame[1] = (byte)plain.Length;
                lock (this)
                {
                    send.ProcessBytes(plain, 0, plain.Length, frame, 2);
                    try
                    {
                        net.Write(frame, 0, frame.Length);
                    }
                    catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                    {
                    }
                }
            }
        }
    }
}
