/*
 * Frames commands for the standard lines and checks their replies. The outgoing frame is address,
 * data length, type, data and a two-byte checksum, low byte first. A reply is accepted once the
 * buffer holds the length its second byte announces and its checksum sums to zero.
 */
using System;

namespace APS400.DeviceInterface
{
    public class PacketAnet : Packet
    {
        public PacketAnet(Device sender, byte address, byte type, byte[] data) : base(sender, address, type, data)
        {
        }

        /// <summary>
        /// The checksum is the 16-bit two's complement of the sum of all earlier bytes, so the
        /// whole frame sums to zero modulo 0x10000. Example: address 0x01, length 0x02, type 0x51
        /// and data {0x01, 0x02} sum to 0x57, giving 0xFFA9, sent as A9 FF.
        /// </summary>
        public override byte[] GetTxBytes()
        {
            base.GetTxBytes();
            byte[] message = new byte[_txData.Length + 5];
            message[0] = _address;
            message[1] = (byte)_txData.Length;
            message[2] = _txType;
            int sum = 0;
            for (int i = 0; i < message.Length - 2; i++)
            {
                if (i > 2)
                {
                    message[i] = _txData[i - 3];
                }
                sum += message[i];
            }
            sum &= 0xFFFF;
            sum = 0xFFFF - sum;
            sum++;
            sum &= 0xFFFF;
            message[message.Length - 2] = (byte)sum;
            message[message.Length - 1] = (byte)(sum >> 8);
            return message;
        }

        public override PacketStatus CheckRxBuf()
        {
            // the minimal length of packet (APS400H_v1.7\APSmini Communication Protocol_v1.3.doc, page 3)
            //  * length of data data section (rx) is added to get complete length

            if ((_rxBuf.Length > 4) && (_rxBuf.Length >= _rxBuf[1] + 4 ))
            {
                // check sum
                int sum = (_rxBuf[_rxBuf[1] + 3]) << 8;
                // The reply's length byte L counts the type and data, so its checksum sits at L+2
                // (low) and L+3 (high); the high byte shifted up plus every byte through the low
                // byte must give zero.
                for (int i = 0; i < _rxBuf[1] + 3; i++)
                {
                    sum += _rxBuf[i];
                    sum &= 0xFFFF;
                }

                if (sum == 0)
                {
                    Status = PacketStatus.OK;
                    // Status is already OK when a wrong address throws, so the caller gets the
                    // exception rather than a status.
                    if (_address != _rxBuf[0])
                    {
                        throw new Exception("Received address does not match the sent one.");
                    }
                    _rxType = _rxBuf[2];
                    // The type is not part of the data, so the data is one byte shorter than the
                    // length byte.
                    _rxData = new byte[_rxBuf[1] - 1];
                    for (int i = 0; i < _rxData.Length; i++)
                    {
                        _rxData[i] = _rxBuf[i + 3];
                    }
                }
                else
                {
                    Status = PacketStatus.InvalidSum;
                }
            }

            return Status;
        }
    }
}
