/*
 * Plays the panel side of the serial link. A pseudo-terminal is opened through libc, its slave end
 * is linked at the given path for the hub to open, and the master end is read and written as a
 * stream. Send frames a payload between DLE STX and DLE ETX with a per-pcc counter. A background
 * thread unframes what the hub writes, queues it for Expect, Transmission and Silent, and replies
 * from Replies or with ACK.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ZigbeeLib.Tests
{
    /// <summary>
    /// The CDG side of a pseudo-terminal linked at the hub's Port: sends panel frames and reads the hub's,
    /// ACKing print and receipt lines and answering commands from Replies (start of the command → reply).
    /// </summary>
    public class Panel
    {
        [DllImport("libc.so.6")]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
        [DllImport("libc.so.6")]
        private static extern IntPtr ttyname(int fd);

        private static readonly Encoding Latin1 = Encoding.Latin1;
        private readonly FileStream master;
        /// <summary>
        /// Last consecutive number sent to each pcc.
        /// </summary>
        private readonly Dictionary<string, byte> counters = new Dictionary<string, byte>();
        private BlockingCollection<(string Pcc, string Payload)> received = new BlockingCollection<(string, string)>();

        public ConcurrentDictionary<string, Func<string, string>> Replies = new ConcurrentDictionary<string, Func<string, string>>();

        public Panel(string link)
        {
            openpty(out int masterFd, out int slaveFd, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            File.Delete(link);
            File.CreateSymbolicLink(link, Marshal.PtrToStringAnsi(ttyname(slaveFd)));
            // A buffer size of 1 turns off FileStream buffering, so each write goes straight to
            // the pseudo-terminal.
            master = new FileStream(new SafeFileHandle((IntPtr)masterFd, true), FileAccess.ReadWrite, 1);
            new Thread(Read) { IsBackground = true }.Start();
        }

        public static byte[] Encode(string pcc, byte consecutive, string payload)
        {
            // Body layout is a six-character pcc, the consecutive byte, the payload length as one
            // byte, then the payload; Received reads these at offsets 0, 6, 7 and 8. A length
            // above 255 wraps.
            var body = Latin1.GetBytes(pcc).Concat(new[] { consecutive, (byte)payload.Length }).Concat(Latin1.GetBytes(payload)).ToList();
            // The checksum is the XOR of every body byte (0x41 and 0x42 give 0x03), and it is
            // escaped like the rest.
            body.Add(body.Aggregate((byte)0, (sum, b) => (byte)(sum ^ b)));
            var frame = new List<byte> { 16, 2 };
            foreach (byte b in body)
            {
                frame.Add(b);
                // A DLE (16) anywhere in the body, checksum included, is sent twice so it cannot
                // read as a frame marker.
                if (b == 16) frame.Add(b);
            }
            frame.AddRange(new byte[] { 16, 3 });
            return frame.ToArray();
        }

        public void Send(string pcc, string payload)
        {
            lock (counters)
            {
                // Counts 1 to 255, then wraps to 1 and never gives 0: an unseen pcc gives 0 % 255
                // + 1 = 1, and after 255 comes 255 % 255 + 1 = 1.
                counters[pcc] = (byte)(counters.GetValueOrDefault(pcc) % 255 + 1);
                Write(Encode(pcc, counters[pcc], payload));
            }
        }

        private void Write(byte[] frame)
        {
            lock (master)
            {
                master.Write(frame);
                master.Flush();
                // The pause stays inside the lock, so any two frames, sent or auto-replied, are at
                // least 150 ms apart.
                Thread.Sleep(150);
            }
        }

        /// <summary>Drops what the hub sent before, so that Expect sees only what follows.</summary>
        public void Clear()
        {
            while (received.TryTake(out _)) { }
        }

        public string Expect(string pcc, string start, int seconds = 8)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // The remaining time is clamped at zero because TryTake rejects a negative timeout.
            // Frames for another pcc or with another start are dropped.
            while (received.TryTake(out var frame, until - DateTime.Now > TimeSpan.Zero ? until - DateTime.Now : TimeSpan.Zero))
            {
                if (frame.Pcc == pcc && frame.Payload.StartsWith(start, StringComparison.Ordinal))
                    return frame.Payload;
            }
            return null;
        }

        /// <summary>The text of a print or receipt transmission to that pcc, up to its last line;
        /// a line that the hub sends again, its ACK not yet read, counts once.</summary>
        public string Transmission(string pcc)
        {
            var text = new StringBuilder();
            string last = null;
            for (string line = Expect(pcc, ""); line != null; last = line, line = Expect(pcc, ""))
            {
                // Only lines starting with a byte from 1 to 4 add text, without that byte, and a
                // line equal to the one before counts once. A lone 4 byte ends the transmission;
                // if frames stop first, the result is null.
                if (line.Length > 0 && line[0] >= 1 && line[0] <= 4 && line != last)
                    text.Append(line.Substring(1));
                if (line == "\u0004")
                    return text.ToString();
            }
            return null;
        }

        /// <summary>Whether the hub sends nothing to that pcc for a while.</summary>
        public bool Silent(string pcc)
        {
            // Waits 3 s, and frames for other pccs that arrive meanwhile are consumed and lost.
            return Expect(pcc, "", 3) == null;
        }

        private void Read()
        {
            var body = new List<byte>();
            bool inFrame = false, dle = false;
            var buffer = new byte[4096];
            while (true)
            {
                int n = master.Read(buffer, 0, buffer.Length);
                for (int i = 0; i < n; i++)
                {
                    byte b = buffer[i];
                    // DLE STX starts a fresh body and drops any unfinished one, DLE DLE adds a
                    // single 16, and DLE ETX hands the body on. Any other byte after DLE, and any
                    // byte outside a frame, is ignored.
                    if (dle)
                    {
                        dle = false;
                        if (b == 2) { body.Clear(); inFrame = true; }
                        else if (b == 16 && inFrame) body.Add(b);
                        else if (b == 3 && inFrame) { inFrame = false; Received(body.ToArray()); }
                    }
                    else if (b == 16) dle = true;
                    else if (inFrame) body.Add(b);
                }
            }
        }

        private void Received(byte[] body)
        {
            string pcc = Latin1.GetString(body, 0, 6);
            // The payload length comes from body[7], and the checksum byte is not checked.
            string payload = Latin1.GetString(body, 8, body[7]);
            received.Add((pcc, payload));
            // The first entry whose key starts the payload supplies the reply, and only that
            // entry's function runs. Which key wins when keys overlap is not fixed.
            string answer = Replies.Where(r => payload.StartsWith(r.Key, StringComparison.Ordinal)).Select(r => r.Value(payload)).FirstOrDefault();
            if (answer == null && payload.Length > 0 && payload[0] >= 1 && payload[0] <= 4)
                answer = "ACK";
            if (answer != null)
                ThreadPool.QueueUserWorkItem(_ => Write(Encode(pcc, body[6], answer)));
        }
    }
}
