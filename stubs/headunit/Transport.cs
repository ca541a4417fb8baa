// Stand-in for the ADAYO head unit (see README and shared/headunit.md): the device side of the ADB
// protocol over TCP 5555. It is no Android: it answers what the installer sends, from Device's state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace HeadUnit
{
    static class Program
    {
        static void Main(string[] args)
        {
            string addr = args.Length > 0 ? args[0] : "127.0.0.1";
            string profile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.prop");
            Device dev = new Device(profile);
            TcpListener l = new TcpListener(IPAddress.Parse(addr), 5555);
            l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            l.Start();
            Console.WriteLine(dev.Root);
            Console.Out.Flush();
            while (true)
            {
                TcpClient c = l.AcceptTcpClient();
                Connection conn = new Connection(c, dev);
                new Thread(conn.Run) { IsBackground = true }.Start();
            }
        }
    }

    sealed class Channel
    {
        public uint Local, Remote;
        public volatile bool Closed;
        public readonly AutoResetEvent Okay = new AutoResetEvent(false);
        public readonly Queue<byte[]> Inbox = new Queue<byte[]>();
        public Connection Conn;
        byte[] pending = new byte[0];

        // Sends output to the host, a WRTE at a time, each waiting for its OKAY; false once closed.
        public bool Write(byte[] data)
        {
            for (int off = 0; off < data.Length; off += Conn.MaxData)
            {
                if (Closed) return false;
                byte[] part = new byte[Math.Min(Conn.MaxData, data.Length - off)];
                Buffer.BlockCopy(data, off, part, 0, part.Length);
                Conn.Send(Connection.WRTE, Local, Remote, part);
                while (!Okay.WaitOne(200)) if (Closed) return false;
            }
            return !Closed;
        }

        public void Close()
        {
            if (Closed) return;
            Closed = true;
            Conn.Send(Connection.CLSE, Local, Remote, null);
        }

        // Bytes the host wrote to this stream; null once it is closed.
        public byte[] Read(int n)
        {
            while (pending.Length < n)
            {
                byte[] d;
                lock (Inbox)
                {
                    while (Inbox.Count == 0) { if (Closed) return null; Monitor.Wait(Inbox, 200); }
                    d = Inbox.Dequeue();
                }
                byte[] all = new byte[pending.Length + d.Length];
                pending.CopyTo(all, 0); d.CopyTo(all, pending.Length);
                pending = all;
            }
            byte[] r = new byte[n];
            Buffer.BlockCopy(pending, 0, r, 0, n);
            byte[] rest = new byte[pending.Length - n];
            Buffer.BlockCopy(pending, n, rest, 0, rest.Length);
            pending = rest;
            return r;
        }
    }

    sealed class Connection
    {
        public const uint CNXN = 0x4e584e43, AUTH = 0x48545541, OPEN = 0x4e45504f, OKAY = 0x59414b4f,
                          CLSE = 0x45534c43, WRTE = 0x45545257;
        public int MaxData = 4096;
        readonly TcpClient client;
        readonly NetworkStream ns;
        readonly Device dev;
        readonly Dictionary<uint, Channel> channels = new Dictionary<uint, Channel>();
        uint nextId = 1;
        bool online;
        byte[] token;

        public Connection(TcpClient c, Device d)
        {
            client = c; dev = d; ns = c.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte[] h = ReadExact(24);
                    uint cmd = BitConverter.ToUInt32(h, 0), a0 = BitConverter.ToUInt32(h, 4), a1 = BitConverter.ToUInt32(h, 8);
                    byte[] data = ReadExact(BitConverter.ToInt32(h, 12));
                    uint sum = 0;
                    foreach (byte b in data) sum += b;
                    if (BitConverter.ToUInt32(h, 20) != (cmd ^ 0xFFFFFFFF) || BitConverter.ToUInt32(h, 16) != sum) break;
                    Handle(cmd, a0, a1, data);
                }
            }
            catch (Exception) { }
            client.Close();
            lock (channels) foreach (Channel c in channels.Values) Drop(c);
        }

        void Handle(uint cmd, uint a0, uint a1, byte[] data)
        {
            if (cmd == CNXN)
            {
                MaxData = (int)Math.Min(a1, 4096);
                if (dev.Secure) SendToken(); else Online();
            }
            else if (cmd == AUTH && a0 == 2 && token != null)
            {
                if (dev.KeyAccepts(token, data)) Online(); else SendToken();
            }
            else if (cmd == AUTH && a0 == 3 && token != null)
            {
                // As if the driver tapped "Allow" on the screen.
                dev.AllowKey(Encoding.ASCII.GetString(data).TrimEnd('\0'));
                Online();
            }
            else if (cmd == OPEN && online) Open(a0, Encoding.UTF8.GetString(data).TrimEnd('\0'));
            else
            {
                Channel c;
                lock (channels) channels.TryGetValue(a1, out c);
                if (c == null) return;
                if (cmd == OKAY) c.Okay.Set();
                else if (cmd == WRTE)
                {
                    // Ready for more as soon as it is queued, as adbd does, before the service reads it.
                    Send(OKAY, c.Local, c.Remote, null);
                    lock (c.Inbox) { c.Inbox.Enqueue(data); Monitor.PulseAll(c.Inbox); }
                }
                else if (cmd == CLSE) Drop(c);
            }
        }

        void Drop(Channel c)
        {
            c.Closed = true;
            c.Okay.Set();
            lock (c.Inbox) Monitor.PulseAll(c.Inbox);
        }

        void SendToken()
        {
            token = new byte[20];
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(token);
            Send(AUTH, 1, 0, token);
        }

        void Online()
        {
            online = true;
            Send(CNXN, 0x01000000, 4096, Encoding.ASCII.GetBytes(dev.Banner() + "\0"));
        }

        void Open(uint remote, string service)
        {
            Channel c;
            lock (channels)
            {
                c = new Channel { Local = nextId++, Remote = remote, Conn = this };
                channels[c.Local] = c;
            }
            ThreadStart job;
            // Only shell: and sync: are served; every other service adbd offers, such as exec: or
            // reboot:, is refused here with CLSE.
            if (service.StartsWith("shell:")) job = delegate { dev.Exec(service.Substring(6), c.Write, () => c.Closed); };
            else if (service == "sync:") job = delegate { Sync(c); };
            else { Send(CLSE, 0, remote, null); return; }
            Send(OKAY, c.Local, remote, null);
            new Thread(delegate ()
            {
                try { job(); } catch (Exception ex) { Console.Error.WriteLine(ex); }
                c.Close();
                lock (channels) channels.Remove(c.Local);
            }) { IsBackground = true }.Start();
        }

        // sync: SEND path,mode; DATA…; DONE → OKAY or FAIL; QUIT.
        void Sync(Channel c)
        {
            while (true)
            {
                byte[] h = c.Read(8);
                if (h == null) return;
                string id = Encoding.ASCII.GetString(h, 0, 4);
                int len = BitConverter.ToInt32(h, 4);
                if (id == "QUIT") return;
                // Only SEND and QUIT are handled; STAT, LIST and RECV, which adbd's sync service
                // answers, end the session with FAIL in this stub.
                if (id != "SEND") { Reply(c, "Unsupported sync command " + id); return; }
                string spec = Encoding.UTF8.GetString(c.Read(len));
                int comma = spec.LastIndexOf(',');
                MemoryStream body = new MemoryStream();
                while (true)
                {
                    byte[] ph = c.Read(8);
                    if (ph == null) return;
                    string pid = Encoding.ASCII.GetString(ph, 0, 4);
                    int plen = BitConverter.ToInt32(ph, 4);
                    if (pid == "DONE") break;
                    if (pid != "DATA") { Reply(c, "Unexpected " + pid); return; }
                    byte[] chunk = c.Read(plen);
                    if (chunk == null) return;
                    body.Write(chunk, 0, chunk.Length);
                }
                string mode = comma < 0 ? "0644" : spec.Substring(comma + 1);
                Reply(c, dev.Store(comma < 0 ? spec : spec.Substring(0, comma), body.ToArray(),
                                   Convert.ToInt32(mode, mode.StartsWith("0") ? 8 : 10)));
            }
        }

        static void Reply(Channel c, string failure)
        {
            byte[] msg = Encoding.UTF8.GetBytes(failure ?? "");
            byte[] b = new byte[8 + msg.Length];
            Encoding.ASCII.GetBytes(failure == null ? "OKAY" : "FAIL").CopyTo(b, 0);
            BitConverter.GetBytes(msg.Length).CopyTo(b, 4);
            msg.CopyTo(b, 8);
            c.Write(b);
        }

        byte[] ReadExact(int n)
        {
            byte[] b = new byte[n];
            for (int off = 0; off < n;)
            {
                int r = ns.Read(b, off, n - off);
                if (r <= 0) throw new EndOfStreamException();
                off += r;
            }
            return b;
        }

        public void Send(uint cmd, uint a0, uint a1, byte[] data)
        {
            if (data == null) data = new byte[0];
            uint sum = 0;
            foreach (byte x in data) sum += x;
            byte[] b = new byte[24 + data.Length];
            uint[] h = { cmd, a0, a1, (uint)data.Length, sum, cmd ^ 0xFFFFFFFF };
            for (int i = 0; i < 6; i++) BitConverter.GetBytes(h[i]).CopyTo(b, i * 4);
            data.CopyTo(b, 24);
            try { lock (ns) ns.Write(b, 0, b.Length); } catch (Exception) { client.Close(); }
        }
    }
}
