/*
 * Builds and reads packets for the Snap serial protocol. Each packet is a byte buffer: a sync
 * byte, two header bytes packed with bit fields, then a data area whose length the subclass fixes.
 * The enums name the values each bit field can hold. The properties read and write those fields in
 * place in the buffer. SnapAckPacket carries no data, giving a 3-byte packet. SnapDataPacket
 * carries 512 data bytes, giving a 515-byte packet.
 */
using System;

namespace dBadge2_Download_Utility.SnapProtocolModel
{
    public class Snap
    {
        #region Constant Values
        /// <summary>
        /// Written into byte 0 by every new packet.
        /// </summary>
        public const byte SYNC = 0x54;
        public const ushort ACK_DATA_SIZE = 0;
        public const ushort DATA_DATA_SIZE = 512;
        #endregion Constant Values
        /// <summary>
        /// Two-bit field stored in bits 7–6 of header byte 1.
        /// </summary>
        public enum E_DAB
        {
            E_DAB_0 = 0,
            E_DAB_1 = 1,
            E_DAB_2 = 2,
            E_DAB_3 = 3,

            E_DAB_MIN = 0,
            E_DAB_MAX = 3
        }

        /// <summary>
        /// Two-bit field stored in bits 5–4 of header byte 1.
        /// </summary>
        public enum E_SAB
        {
            E_SAB_0 = 0,
            E_SAB_1 = 1,
            E_SAB_2 = 2,
            E_SAB_3 = 3,

            E_SAB_MIN = 0,
            E_SAB_MAX = 3
        }

        /// <summary>
        /// Two-bit field stored in bits 3–2 of header byte 1.
        /// </summary>
        public enum E_PFB
        {
            E_PFB_0 = 0,
            E_PFB_1 = 1,
            E_PFB_2 = 2,
            E_PFB_3 = 3,

            E_PFB_MIN = 0,
            E_PFB_MAX = 3
        }

        /// <summary>
        /// Two-bit field stored in bits 1–0 of header byte 1.
        /// </summary>
        public enum E_ACK
        {
            E_ACK_NO_ACK_REQUEST = 0,
            E_ACK_ACK_REQUEST = 1,
            E_ACK_ACK_RESPONSE = 2,
            E_ACK_NAK_RESPONSE = 3,

            E_ACK_MIN = 0,
            E_ACK_MAX = 3
        }

        /// <summary>
        /// One-bit field stored in bit 7 of header byte 2.
        /// </summary>
        public enum E_CMD
        {
            E_CMD_DISABLED = 0,
            E_CMD_ENABLED = 1,

            E_CMD_MIN = 0,
            E_CMD_MAX = 1
        }

        /// <summary>
        /// Three-bit field stored in bits 6–4 of header byte 2.
        /// </summary>
        public enum E_EDM
        {
            E_EDM_NONE = 0,
            E_EDM_3_TIMES_TX = 1,
            E_EDM_8_BIT_CHECKSUM = 2,
            E_EDM_8_BIT_CRC = 3,
            E_EDM_16_BIT_CRC = 4,
            E_EDM_32_BIT_CRC = 5,
            E_EDM_FEC = 6,
            E_EDM_USER_SPECIFIED = 7,

            E_EDM_MIN = 0,
            E_EDM_MAX = 7
        }

        /// <summary>
        /// Four-bit code in the low nibble of header byte 2. Above 8 the code is not the byte
        /// count: code 9 means 16 bytes and code 14 means 512.
        /// </summary>
        public enum E_NDB
        {
            E_NDB_0_BYTES = 0,
            E_NDB_1_BYTE = 1,
            E_NDB_2_BYTES = 2,
            E_NDB_3_BYTES = 3,
            E_NDB_4_BYTES = 4,
            E_NDB_5_BYTES = 5,
            E_NDB_6_BYTES = 6,
            E_NDB_7_BYTES = 7,
            E_NDB_8_BYTES = 8,
            E_NDB_16_BYTES = 9,
            E_NDB_32_BYTES = 10,
            E_NDB_64_BYTES = 11,
            E_NDB_128_BYTES = 12,
            E_NDB_256_BYTES = 13,
            E_NDB_512_BYTES = 14,
            E_NDB_USER_SPECIFIED = 15,

            E_NDB_MIN = 0,
            E_NDB_MAX = 15
        }

        private class SnapException : Exception
        {
            public SnapException() : base()
            {
            }

            public SnapException(string message) : base(message)
            {
            }
        }

        public class SnapPacket
        {
            #region Private Member Variables
            /// <summary>
            /// the Packet
            /// </summary>
            private byte[] bytes;
            #endregion Private Member Variables

            #region Constant Values
            /// <summary>
            /// Sync byte plus the two bit-field bytes; data starts at this offset.
            /// </summary>
            private const ushort HEADER_SIZE = 3;
            private const ushort ERROR_SIZE = 0;
            #endregion Constant Values

            #region Constructor
            /// <summary>
            /// InitBuffer sizes the buffer through the virtual DataSize, so a subclass gets its
            /// full length even before its own constructor runs. The field setters then write zeros
            /// into the header bits.
            /// </summary>
            public SnapPacket()
            {
                InitBuffer();

                bytes[0] = SYNC;
                Dab = E_DAB.E_DAB_0;
                Sab = E_SAB.E_SAB_0;
                Pfb = E_PFB.E_PFB_0;
                Ack = E_ACK.E_ACK_NO_ACK_REQUEST;
                Cmd = E_CMD.E_CMD_DISABLED;
                Edm = E_EDM.E_EDM_NONE;
                Ndb = E_NDB.E_NDB_0_BYTES;
            }

            /// <summary>
            /// Allocates a fresh zeroed buffer, dropping any earlier contents, including the sync
            /// byte.
            /// </summary>
            protected void InitBuffer()
            {
                bytes = new byte[PacketSize];
            }
            #endregion Constructor

            #region Public Properties
            public virtual ushort DataSize
            {
                get { return 0; }
            }

            public ushort PacketSize
            {
                get { return (ushort)(HEADER_SIZE + DataSize); }
            }

            public E_DAB Dab
            {
                get { return (E_DAB)((bytes[1] & 0xc0) >> 6); }
                // Clears bits 7–6 and ORs in the shifted value. For example, 0x00 with E_DAB_2
                // becomes 0x80, and the other three fields in the byte are kept.
                set { bytes[1] = (byte)((bytes[1] & 0x3f) | ((byte)value << 6)); }
            }

            public E_SAB Sab
            {
                get { return (E_SAB)((bytes[1] & 0x30) >> 4); }
                set { bytes[1] = (byte)((bytes[1] & 0xcf) | ((byte)value << 4)); }
            }

            public E_PFB Pfb
            {
                get { return (E_PFB)((bytes[1] & 0x0c) >> 2); }
                set { bytes[1] = (byte)((bytes[1] & 0xf3) | ((byte)value << 2)); }
            }

            public E_ACK Ack
            {
                get { return (E_ACK)(bytes[1] & 0x03); }
                set { bytes[1] = (byte)((bytes[1] & 0xfc) | ((byte)value)); }
            }

            public E_CMD Cmd
            {
                // For example, header byte 2 of 0x85 reads as E_CMD_ENABLED, since bit 7 is set.
                get { return (E_CMD)((bytes[2] & 0x80) >> 7); }
                set { bytes[2] = (byte)((bytes[2] & 0x7f) | ((byte)value << 7)); }
            }

            public E_EDM Edm
            {
                get { return (E_EDM)((bytes[2] & 0x70) >> 4); }
                // Mask 0x8f keeps Cmd and Ndb. Setting E_EDM_16_BIT_CRC (4) on 0x00 gives 0x40.
                set { bytes[2] = (byte)((bytes[2] & 0x8f) | ((byte)value << 4)); }
            }

            public E_NDB Ndb
            {
                get { return (E_NDB)(bytes[2] & 0x0f); }
                set { bytes[2] = (byte)((bytes[2] & 0xf0) | ((byte)value)); }
            }

            public byte[] PacketBytes
            {
                // Returns the live buffer rather than a copy, so writes to it change the packet.
                get { return bytes; }
            }

            public byte[] DataBytes
            {
                get
                {
                    // Copies the bytes after the header. For an ack packet, DataSize is 0 and the
                    // result is an empty array.
                    byte[] subarray = new byte[DataSize];
                    Array.Copy(bytes, HEADER_SIZE, subarray, 0, DataSize);
                    return subarray;
                }
            }
            #endregion Public Properties

            #region Public Operations
            /// <summary>
            /// Accepts only a buffer of exactly PacketSize bytes and adopts that array itself. Its
            /// sync byte and header are taken as given.
            /// </summary>
            public bool ReplaceBytes(byte[] newBytes)
            {
                if (newBytes == null)
                {
                    return false;
                }
                else if (newBytes.Length != PacketSize)
                {
                    return false;
                }
                else
                {
                    bytes = newBytes;
                    return true;
                }
            }
            #endregion Public Operations

        } // end class SnapPacket

        /// <summary>
        /// Ack packet
        /// </summary>
        public class SnapAckPacket : SnapPacket
        {
            #region Construction

            /// <summary>
            /// Constructor
            /// </summary>
            public SnapAckPacket()
            {
            }
            #endregion Construction

            #region Public Properties
            /// <summary>
            /// DataSize (within packet)
            /// </summary>
            public override ushort DataSize
            {
                // Zero data bytes, so an ack packet is just the 3 header bytes.
                get { return ACK_DATA_SIZE; }
            }
            #endregion Public Properties
        } // end class SnapAckPacket

        /// <summary>
        /// Data packet
        /// </summary>
        public class SnapDataPacket : SnapPacket
        {
            #region Construction

            /// <summary>
            /// Constructor
            /// </summary>
            public SnapDataPacket()
            {
            }
            #endregion Construction

            #region Public Properties
            /// <summary>
            /// DataSize (within packet)
            /// </summary>
            public override ushort DataSize
            {
                // 512 data bytes after the header make a 515-byte packet.
                get { return DATA_DATA_SIZE; }
            }
            #endregion Public Properties
        } // end class SnapDataPacket

    } // end class Snap
}
