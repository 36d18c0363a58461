/*
 * Frames commands for advanced lines, where 0xAA marks the start of a frame and so cannot appear
 * inside it. GetTxBytes builds the header, data and checksum and escapes 0xAA and 0x99 through
 * AddByteToAsimpPacket. CheckRxBuf undoes the escaping, then checks the length and checksum before
 * exposing the type and data.
 */
using System;
using System.Collections.Generic;

namespace APS400.DeviceInterface
{
    internal class PacketAsimp : Packet
    {
        public PacketAsimp(Device sender, byte address, byte type, byte[] data) : base(sender, address, type, data)
        {
        }

        /// <summary>
        /// Writes a byte with 0xAA sent as 99 2A and 0x99 as 99 19, that is, the byte less 0x80
        /// after the marker; it returns the unescaped byte so the checksum covers the real values.
        /// </summary>
        private int AddByteToAsimpPacket(byte b, List<byte> asimpPacket)
        {
            if (b == 0xAA)
            {
                asimpPacket.Add(0x99);
                asimpPacket.Add(0x2A);
            }
            else if (b == 0x99)
            {
                asimpPacket.Add(0x99);
                asimpPacket.Add(0x19);
            }
            else
            {
                asimpPacket.Add(b);
            }
            return b;
        }

        /// <summary>
        /// Frame: 0xAA, address, type, data length twice, data, then checksum low and high. The
        /// checksum is the negated sum of the unescaped header and data bytes. Example: address
        /// 0x01, type 0x51 and data {0x01, 0x02} sum to 0x59, so A7 FF is sent.
        /// </summary>
        public override byte[] GetTxBytes()
        {
            base.GetTxBytes();
            List<byte> ret = new List<byte>();
            ret.Add(0xAA);
            int sum = 0;
            sum -= AddByteToAsimpPacket(_address, ret);
            sum -= AddByteToAsimpPacket(_txType, ret);
            sum -= AddByteToAsimpPacket((byte)(_txData.Length), ret);
            sum -= AddByteToAsimpPacket((byte)(_txData.Length), ret);
            for (int i = 0; i < _txData.Length; i++)
            {
                sum -= AddByteToAsimpPacket(_txData[i], ret);
            }
            AddByteToAsimpPacket((byte)(sum), ret);
            AddByteToAsimpPacket((byte)(sum >> 8), ret);
            byte[] retArray = new byte[ret.Count];
            for (int i = 0; i < retArray.Length; i++)
            {
                retArray[i] = ret[i];
            }
            return retArray;
        }

        public override PacketStatus CheckRxBuf()
        {
            try
            {
                // Fewer than 7 raw bytes cannot hold a frame, so the previous status is returned
                // unchanged.
                if (_rxBuf.Length < 7)
                {
                    return Status;
                }
                bool escape = false;
                bool preamble = false;
                List<byte> packet = new List<byte>();
                // Bytes before the first 0xAA are skipped, and later 0xAA bytes are dropped. After
                // 0x99, the next byte gets 0x80 added, so 99 2A decodes to 0xAA.
                for (int i = 0; i < _rxBuf.Length; i++)
                {
                    if (_rxBuf[i] == 0xAA)
                    {
                        preamble = true;
                    }
                    else if (preamble)
                    {
                        if (_rxBuf[i] == 0x99)
                        {
                            escape = true;
                        }
                        else
                        {
                            if (escape)
                            {
                                packet.Add((byte)(_rxBuf[i] + 0x80));
                            }
                            else
                            {
                                packet.Add(_rxBuf[i]);
                            }
                            escape = false;
                        }
                    }
                }
                if (packet.Count < 4)
                {
                    return Status;
                }

                // packet[3] is the second copy of the length. The frame has 4 header bytes, the
                // data, and 2 checksum bytes.
                if (packet.Count >= packet[3] + 6)
                {
					// The address is checked before the checksum, so a mismatch throws even for a
					// damaged frame.
					if (_address != packet[0])
					{
						throw new Exception("Received address does not match the sent one.");
					}

					// check sum
					int sum = 0;
					// This negated sum of header and data must equal the received checksum word,
					// matching how GetTxBytes builds it.
					for (int i = 0; i < packet[3] + 4; i++)
					{
						sum -= packet[i];
					}
					sum &= 0xFFFF;

					if ((sum & 0xFF) == packet[packet[3] + 4] && ((sum >> 8) & 0xFF) == packet[packet[3] + 5])
					{

						Status = PacketStatus.OK;
						_rxType = packet[1];
						// The size comes from the length byte, so bytes after the checksum are
						// left out.
						_rxData = new byte[packet[3]];
						for (int i = 4; i < packet[3] + 4; i++)
						{
							_rxData[i - 4] = packet[i];
						}
					}
					else
					{
						Status = PacketStatus.InvalidSum;
					}
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // A frame too short for its indexes is reported as InvalidSum; an address
                // mismatch is thrown to the line, as PacketAnet does.
                Status = PacketStatus.InvalidSum;
            }
            
            return Status;
        }
    }
}
