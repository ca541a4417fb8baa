/*
 * Implements a minimal adb client over a raw TCP socket, plus the program entry point and several
 * plain data classes. Connect opens the socket and runs Handshake, which signs the device's token
 * with a stored RSA key and, if that key is unknown, sends the public key and waits for on-screen
 * approval. Shell, ShellStream and Push each open a channel with Open, then exchange
 * WRTE/OKAY/CLSE messages through Read and Send, which frame 24-byte headers. Messages addressed
 * to other channel ids are read and discarded, so one connection serves one operation at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace IxvoTro {
    static class Program {
        [STAThread]
        static void Main() { Application.Run(new MainForm()); }
    }

    public sealed class AdbException : Exception {
        /// <summary>
        /// Carries a message meant for the user; Connect rethrows it unchanged rather than wrapping
        /// it.
        /// </summary>
        public AdbException(string message) : base(message) {}
    }

    /// <summary>Клиент adb: говорит с adbd магнитолы напрямую по TCP, без adb.exe и adb-сервера.</summary>
    public sealed class Adb : IDisposable {
        /// <summary>
        /// Each command is four ASCII letters read as a little-endian uint; for example, bytes 43
        /// 4E 58 4E spell CNXN.
        /// </summary>
        const uint CNXN = 0x4e584e43, AUTH = 0x48545541, OPEN = 0x4e45504f, OKAY = 0x59414b4f,
                   CLSE = 0x45534c43, WRTE = 0x45545257;
        const int AllowWaitMs = 60000;   // столько ждём, пока водитель разрешит отладку на экране
        /// <summary>
        /// Receive timeout after the handshake, so a long shell command may stay silent for up to
        /// two minutes.
        /// </summary>
        const int JobReadMs = 120000;

        TcpClient tcp;
        NetworkStream ns;
        string address;
        /// <summary>
        /// Largest payload per WRTE. It starts at 4096 and is replaced by the device's CNXN value,
        /// capped at 256 KiB.
        /// </summary>
        int maxData = 4096;
        /// <summary>
        /// Local channel ids start at 1 and increase per Open.
        /// </summary>
        uint nextId = 1;

        /// <summary>
        /// BeginConnect plus WaitOne adds a connect timeout. The handshake then runs under
        /// timeoutMs before switching to JobReadMs. AdbException passes through unchanged, any
        /// other error is wrapped, and the socket is disposed on every failure.
        /// </summary>
        public static Adb Connect(string host, int port, int timeoutMs) {
            Adb a = new Adb { address = host + ":" + port };
            try {
                a.tcp = new TcpClient();
                IAsyncResult ar = a.tcp.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) throw new TimeoutException("время ожидания истекло");
                a.tcp.EndConnect(ar);
                a.tcp.NoDelay = true;
                a.tcp.ReceiveTimeout = timeoutMs;
                a.ns = a.tcp.GetStream();
                a.Handshake();
                a.tcp.ReceiveTimeout = JobReadMs;
                return a;
            } catch (AdbException) {
                a.Dispose(); throw;
            } catch (Exception ex) {
                a.Dispose();
                throw new AdbException("Нет связи с магнитолой " + a.address + " (" + ex.Message + ").");
            }
        }

        void Handshake() {
            // Announces protocol version 0x01000000, a 4096-byte maximum payload and the host
            // banner.
            Send(CNXN, 0x01000000, 4096, Encoding.ASCII.GetBytes("host::\0"));
            bool signed = false, keySent = false;
            RSACryptoServiceProvider key = null;
            // State machine: the first AUTH token is signed, the second triggers sending the
            // public key, and a third means rejection. Other messages are skipped until CNXN
            // arrives.
            while (true) {
                Msg m;
                // After the key is sent, a read timeout means the driver did not approve in time,
                // so it is reported as Denied.
                try { m = ReadRaw(); } catch (IOException) when (keySent) { throw Denied(); }
                // The device's maximum payload is capped; an offer of 1 MiB becomes 262144.
                if (m.Cmd == CNXN) { maxData = (int)Math.Min(m.Arg1, 256 * 1024); return; }
                if (m.Cmd != AUTH || m.Arg0 != 1) continue;
                if (key == null) key = Key();
                if (!signed) {
                    signed = true;
                    // The device's token is signed directly as if it were a SHA-1 digest, with no
                    // further hashing.
                    Send(AUTH, 2, 0, key.SignHash(m.Data, CryptoConfig.MapNameToOID("SHA1")));
                } else if (!keySent) {
                    // Ключ магнитоле незнаком: отправляем открытый ключ, водитель разрешает его на экране.
                    keySent = true;
                    Send(AUTH, 3, 0, Encoding.ASCII.GetBytes(PublicKey(key.ExportParameters(false)) + " "
                        + Environment.UserName + "@" + Environment.MachineName + "\0"));
                    // Gives the driver up to a minute to tap approve before the read times out.
                    tcp.ReceiveTimeout = AllowWaitMs;
                } else throw Denied();
            }
        }

        static AdbException Denied() {
            return new AdbException("Магнитола не разрешила подключение. На её экране в запросе «Разрешить отладку по USB?» " +
                                   "отметьте «Всегда разрешать с этого компьютера», нажмите «ОК» и повторите.");
        }

        // Свой ключ RSA-2048 программы: создаётся при первом подключении и хранится у пользователя.
        static RSACryptoServiceProvider Key() {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DraraDex");
            string file = Path.Combine(dir, "adbkey.xml");
            // PersistKeyInCsp=false keeps the key out of the Windows key container; the XML file
            // in AppData holds it, private parts included, so the same key is reused and stays
            // approved.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
            if (File.Exists(file)) rsa.FromXmlString(File.ReadAllText(file));
            else {
                Directory.CreateDirectory(dir);
                File.WriteAllText(file, rsa.ToXmlString(true));
            }
            return rsa;
        }

        // Открытый ключ в формате adb: len, n0inv, n[64], rr[64], e — слова little-endian, затем base64.
        static string PublicKey(RSAParameters p) {
            // The modulus is split into 32-bit words; a 2048-bit key gives 256 bytes, or 64 words.
            int words = p.Modulus.Length / 4;
            BigInteger n = Unsigned(p.Modulus);
            BigInteger r32 = BigInteger.One << 32;
            BigInteger n0 = n % r32;
            // n0inv is -n⁻¹ mod 2^32. Raising odd n0 to 2^31-1 gives its inverse, because
            // n0^(2^30) ≡ 1 mod 2^32; subtracting from 2^32 negates it.
            BigInteger n0inv = r32 - BigInteger.ModPow(n0, (BigInteger.One << 31) - 1, r32);
            // rr = R² mod n with R = 2^(32·words), the Montgomery constant the device uses for
            // verification.
            BigInteger rr = BigInteger.ModPow(BigInteger.One << (words * 32), 2, n);
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(words);
            w.Write((uint)n0inv);
            WriteWords(w, n, words);
            WriteWords(w, rr, words);
            // Exponent as a plain int, typically 65537.
            w.Write((int)Unsigned(p.Exponent));
            return Convert.ToBase64String(ms.ToArray());
        }

        static BigInteger Unsigned(byte[] bigEndian) {
            // A trailing zero byte keeps BigInteger from reading a set top bit as negative.
            byte[] le = new byte[bigEndian.Length + 1];
            for (int i = 0; i < bigEndian.Length; i++) le[i] = bigEndian[bigEndian.Length - 1 - i];
            return new BigInteger(le);
        }

        static void WriteWords(BinaryWriter w, BigInteger v, int words) {
            byte[] b = v.ToByteArray();
            // ToByteArray is little-endian. Short values are zero-padded, and the extra sign byte
            // beyond words*4 is dropped.
            for (int i = 0; i < words * 4; i++) w.Write(i < b.Length ? b[i] : (byte)0);
        }

        /// <summary>Вывод команды целиком, без завершающего перевода строки.</summary>
        public string Shell(string cmd) {
            MemoryStream ms = new MemoryStream();
            Channel s = Open("shell:" + cmd);
            // Collects every WRTE until the device closes the channel; only trailing CR/LF are
            // trimmed.
            for (byte[] d; (d = Recv(s)) != null; ) ms.Write(d, 0, d.Length);
            return Encoding.UTF8.GetString(ms.ToArray()).TrimEnd('\r', '\n');
        }

        /// <summary>Вывод команды кусками по мере поступления, пока магнитола не закроет поток или stop() не вернёт true.</summary>
        public void ShellStream(string cmd, Action<byte[]> onData, Func<bool> stop) {
            Channel s = Open("shell:" + cmd);
            while (true) {
                if (stop()) { Send(CLSE, s.Local, s.Remote, null); return; }
                bool ready;
                // A 500 ms poll lets stop() be checked at least twice a second instead of blocking
                // in Read.
                try { ready = tcp.Client.Poll(500 * 1000, SelectMode.SelectRead); }
                catch (Exception ex) { throw Broken(ex); }
                if (!ready) continue;
                byte[] d = Recv(s);
                // null means the device closed the channel; the caller decides whether to
                // reconnect.
                if (d == null) return;
                onData(d);
            }
        }

        /// <summary>Передача файла службой sync:. progress получает 0…100.</summary>
        public void Push(byte[] data, string remotePath, Action<int> progress) {
            Channel s = Open("sync:");
            // The SEND request carries the path and octal mode 0644 after a comma.
            Write(s, SyncHeader("SEND", Encoding.UTF8.GetBytes(remotePath + ",0644")));
            const int chunk = 64 * 1024;
            int sent = 0;
            // A do-while loop, so empty data still sends one empty DATA and reports 100. For
            // 150000 bytes, progress reports 43, 87, then 100.
            do {
                int n = Math.Min(chunk, data.Length - sent);
                byte[] part = new byte[n];
                Buffer.BlockCopy(data, sent, part, 0, n);
                Write(s, SyncHeader("DATA", part));
                sent += n;
                if (progress != null) progress(data.Length == 0 ? 100 : (int)(100L * sent / data.Length));
            } while (sent < data.Length);
            byte[] done = SyncHeader("DONE", new byte[0]);
            // DONE carries the file time as Unix seconds in its length field.
            BitConverter.GetBytes((uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).CopyTo(done, 4);
            Write(s, done);
            // The reply is 8 bytes: OKAY, or a status plus the length of an error text that
            // follows.
            byte[] reply = RecvExact(s, 8);
            if (Encoding.ASCII.GetString(reply, 0, 4) != "OKAY") {
                string why = Encoding.UTF8.GetString(RecvExact(s, BitConverter.ToInt32(reply, 4)));
                throw new AdbException("Магнитола не приняла файл " + remotePath + ": " + why);
            }
            Write(s, SyncHeader("QUIT", new byte[0]));
            Send(CLSE, s.Local, s.Remote, null);
        }

        static byte[] SyncHeader(string id, byte[] payload) {
            // Layout: a 4-byte ASCII id, a little-endian payload length, then the payload.
            byte[] b = new byte[8 + payload.Length];
            Encoding.ASCII.GetBytes(id).CopyTo(b, 0);
            BitConverter.GetBytes(payload.Length).CopyTo(b, 4);
            payload.CopyTo(b, 8);
            return b;
        }

        public void Dispose() {
            // Errors are swallowed, so repeated or failed-connect Dispose calls are harmless.
            try { if (tcp != null) tcp.Close(); } catch {}
        }

        // ---------- потоки adb (каналы) ----------

        sealed class Channel {
            public uint Local, Remote;
            /// <summary>
            /// Bytes received but not yet consumed by RecvExact, including WRTE data that arrived
            /// while Write waited.
            /// </summary>
            public byte[] Pending = new byte[0];
        }

        sealed class Msg {
            public uint Cmd, Arg0, Arg1;
            public byte[] Data;
        }

        Channel Open(string service) {
            Channel s = new Channel { Local = nextId++ };
            Send(OPEN, s.Local, 0, Encoding.UTF8.GetBytes(service + "\0"));
            while (true) {
                Msg m = Read();
                // Only replies whose arg1 matches this local id count; all others are dropped.
                if (m.Arg1 != s.Local) continue;
                if (m.Cmd == OKAY) { s.Remote = m.Arg0; return s; }
                // The message names only the first word of the service, for example shell:logcat.
                if (m.Cmd == CLSE) throw new AdbException("Магнитола отклонила запрос " + service.Split(' ')[0] + ".");
            }
        }

        // Следующий кусок данных потока; null, когда магнитола закрыла поток.
        byte[] Recv(Channel s) {
            while (true) {
                Msg m = Read();
                if (m.Arg1 != s.Local) continue;
                // Each WRTE is acknowledged with OKAY, because the device sends no more data until
                // it is.
                if (m.Cmd == WRTE) { Send(OKAY, s.Local, s.Remote, null); return m.Data; }
                if (m.Cmd == CLSE) { Send(CLSE, s.Local, s.Remote, null); return null; }
            }
        }

        /// <summary>
        /// Takes buffered bytes first and reads more only as needed. With 3 pending bytes and a
        /// 10-byte chunk, n=8 returns 8 bytes and keeps 5.
        /// </summary>
        byte[] RecvExact(Channel s, int n) {
            while (s.Pending.Length < n) {
                byte[] d = Recv(s);
                if (d == null) throw Broken(new EndOfStreamException("поток закрыт"));
                Keep(s, d);
            }
            byte[] r = new byte[n];
            Buffer.BlockCopy(s.Pending, 0, r, 0, n);
            byte[] rest = new byte[s.Pending.Length - n];
            Buffer.BlockCopy(s.Pending, n, rest, 0, rest.Length);
            s.Pending = rest;
            return r;
        }

        static void Keep(Channel s, byte[] d) {
            byte[] all = new byte[s.Pending.Length + d.Length];
            s.Pending.CopyTo(all, 0); d.CopyTo(all, s.Pending.Length);
            s.Pending = all;
        }

        // Каждый WRTE ждёт своего OKAY; данные, пришедшие тем временем, откладываются.
        void Write(Channel s, byte[] data) {
            // Splits data by maxData; a 65544-byte sync packet at 4096 becomes 17 WRTEs.
            for (int off = 0; off < data.Length; off += maxData) {
                byte[] part = new byte[Math.Min(maxData, data.Length - off)];
                Buffer.BlockCopy(data, off, part, 0, part.Length);
                Send(WRTE, s.Local, s.Remote, part);
                while (true) {
                    Msg m = Read();
                    if (m.Arg1 != s.Local) continue;
                    if (m.Cmd == OKAY) break;
                    if (m.Cmd == WRTE) { Send(OKAY, s.Local, s.Remote, null); Keep(s, m.Data); }
                    if (m.Cmd == CLSE) throw Broken(new EndOfStreamException("поток закрыт магнитолой"));
                }
            }
        }

        Msg Read() {
            // Socket and timeout errors become Broken, which carries the address; an AdbException
            // passes through.
            try { return ReadRaw(); }
            catch (AdbException) { throw; }
            catch (Exception ex) { throw Broken(ex); }
        }

        AdbException Broken(Exception ex) {
            return new AdbException("Связь с магнитолой " + address + " прервалась (" + ex.Message + ").");
        }

        Msg ReadRaw() {
            byte[] h = ReadExact(24);
            // Header fields are cmd, arg0, arg1, length, checksum and magic; only the first four
            // are used here.
            Msg m = new Msg { Cmd = BitConverter.ToUInt32(h, 0), Arg0 = BitConverter.ToUInt32(h, 4), Arg1 = BitConverter.ToUInt32(h, 8) };
            m.Data = ReadExact(BitConverter.ToInt32(h, 12));
            return m;
        }

        byte[] ReadExact(int n) {
            byte[] b = new byte[n];
            for (int off = 0; off < n; ) {
                // NetworkStream.Read may return fewer bytes than asked, so the loop continues; 0
                // means the peer closed.
                int r = ns.Read(b, off, n - off);
                if (r <= 0) throw new EndOfStreamException("магнитола закрыла соединение");
                off += r;
            }
            return b;
        }

        void Send(uint cmd, uint a0, uint a1, byte[] data) {
            if (data == null) data = new byte[0];
            uint sum = 0;
            // Checksum is the byte sum of the payload, wrapping in uint; "A" gives 65.
            foreach (byte x in data) sum += x;
            byte[] b = new byte[24 + data.Length];
            // The sixth field is the command with every bit inverted.
            uint[] h = { cmd, a0, a1, (uint)data.Length, sum, cmd ^ 0xFFFFFFFF };
            for (int i = 0; i < 6; i++) BitConverter.GetBytes(h[i]).CopyTo(b, i * 4);
            data.CopyTo(b, 24);
            try { ns.Write(b, 0, b.Length); }
            catch (Exception ex) { throw Broken(ex); }
        }
    }

    public sealed class Volume {
        public string Mount;
        public long TotalKb, UsedKb, FreeKb;
        /// <summary>
        /// Rounded percentage: 750 of 1000 KB gives 75. A zero total gives 0 instead of dividing by
        /// zero.
        /// </summary>
        public int UsedPercent { get { return TotalKb > 0 ? (int)Math.Round(100.0 * UsedKb / TotalKb) : 0; } }
    }

    public sealed class SpaceVerdict {
        public bool Ok; public long FreeKb, NeedKb, ThresholdKb; public string Message;
    }

    public sealed class ScanLine {
        public string Id, Arg; public long Kb;
    }

    public sealed class Candidate {
        public string Id, Title, Hint, Arg;
        public long SizeKb;
        public bool Checked, Deletable;
        /// <summary>
        /// Starts empty for every instance.
        /// </summary>
        public List<string> Commands = new List<string>();
    }
}
