// Stand-in for the controllers and readers on a line: the two frame formats the line speaks.
// Anet (ProtocolType 0 and 1): request addr, N = data length, type, data, ckLo, ckHi; reply addr,
// L = data length + 1, type, data, ckLo, ckHi; the 16-bit sum of all bytes with the checksum is 0.
// Asimp (ProtocolType 2), both ways: AA addr type N N data ckLo ckHi, checksum = minus the sum of
// addr..data, everything after AA escaped AA -> 99 2A, 99 -> 99 19. Frames are found by their
// length fields, not by parity (a pty loses the 9th bit).
using System.Collections.Generic;

namespace DeviceStandIn
{
    public static class Framing
    {
        /// <summary>
        /// Takes one request frame from the front of the buffer. Returns false while more bytes
        /// are needed; bytes that cannot begin a valid frame are dropped.
        /// </summary>
        public static bool TryTake(List<byte> buf, bool asimp, out byte addr, out byte type, out byte[] data)
        {
            return asimp ? TryTakeAsimp(buf, out addr, out type, out data) : TryTakeAnet(buf, out addr, out type, out data);
        }

        public static byte[] Build(bool asimp, byte addr, byte type, byte[] data)
        {
            List<byte> frame = new List<byte>();
            if (asimp)
            {
                List<byte> raw = new List<byte> { addr, type, (byte)data.Length, (byte)data.Length };
                raw.AddRange(data);
                int sum = 0;
                foreach (byte b in raw)
                {
                    sum -= b;
                }
                raw.Add((byte)sum);
                raw.Add((byte)(sum >> 8));
                frame.Add(0xAA);
                foreach (byte b in raw)
                {
                    if (b == 0xAA || b == 0x99)
                    {
                        frame.Add(0x99);
                        frame.Add((byte)(b - 0x80));
                    }
                    else
                    {
                        frame.Add(b);
                    }
                }
            }
            else
            {
                frame.Add(addr);
                frame.Add((byte)(data.Length + 1));
                frame.Add(type);
                frame.AddRange(data);
                int sum = 0;
                foreach (byte b in frame)
                {
                    sum += b;
                }
                sum = (0x10000 - (sum & 0xFFFF)) & 0xFFFF;
                frame.Add((byte)sum);
                frame.Add((byte)(sum >> 8));
            }
            return frame.ToArray();
        }

        private static bool TryTakeAnet(List<byte> buf, out byte addr, out byte type, out byte[] data)
        {
            addr = 0;
            type = 0;
            data = null;
            // A frame at the front that is still incomplete may be garbage with a wrong length:
            // a complete valid frame further on wins then.
            for (int start = 0; start + 5 <= buf.Count; start++)
            {
                int length = buf[start + 1] + 5;
                if (start + length > buf.Count)
                {
                    continue;
                }
                if (AnetSumOk(buf, start, length))
                {
                    addr = buf[start];
                    type = buf[start + 2];
                    data = buf.GetRange(start + 3, length - 5).ToArray();
                    buf.RemoveRange(0, start + length);
                    return true;
                }
                if (start == 0)
                {
                    buf.RemoveAt(0);
                    start--;
                }
            }
            return false;
        }

        private static bool AnetSumOk(List<byte> buf, int start, int length)
        {
            int sum = buf[start + length - 1] << 8;
            for (int i = start; i < start + length - 1; i++)
            {
                sum += buf[i];
            }
            return (sum & 0xFFFF) == 0;
        }

        private static bool TryTakeAsimp(List<byte> buf, out byte addr, out byte type, out byte[] data)
        {
            addr = 0;
            type = 0;
            data = null;
            while (true)
            {
                int start = buf.IndexOf(0xAA);
                if (start < 0)
                {
                    buf.Clear();
                    return false;
                }
                buf.RemoveRange(0, start);
                List<byte> f = new List<byte>();
                int i = 1;
                bool broken = false;
                while (i < buf.Count && !broken)
                {
                    if (buf[i] == 0xAA)
                    {
                        broken = true;
                        break;
                    }
                    if (buf[i] == 0x99)
                    {
                        if (i + 1 >= buf.Count)
                        {
                            return false;
                        }
                        f.Add((byte)(buf[i + 1] + 0x80));
                        i += 2;
                    }
                    else
                    {
                        f.Add(buf[i]);
                        i++;
                    }
                    if (f.Count >= 4 && f.Count == f[3] + 6)
                    {
                        int sum = 0;
                        for (int k = 0; k < f.Count - 2; k++)
                        {
                            sum -= f[k];
                        }
                        if (f[2] != f[3] || (byte)sum != f[f.Count - 2] || (byte)(sum >> 8) != f[f.Count - 1])
                        {
                            broken = true;
                            break;
                        }
                        addr = f[0];
                        type = f[1];
                        data = f.GetRange(4, f[3]).ToArray();
                        buf.RemoveRange(0, i);
                        return true;
                    }
                }
                if (!broken)
                {
                    return false;
                }
                buf.RemoveAt(0);
            }
        }
    }
}
