using System;
using System.IO;
using System.Text;

namespace dBadge2_Download_Utility.Tests
{
    /// <summary>
    /// Builds one result's bytes as the instrument sends them and as Instrument's records read
    /// them: the cumulative record, one-second profile records, a pause event and an audio event,
    /// then the audio note and the audio event recording.
    /// </summary>
    internal static class ResultBuilder
    {
        public const double LAEQ = 85.5;
        public const double THRESHOLD = 80;
        public const int PAUSE_SECOND = 10, PAUSE_LENGTH = 3, AUDIO_SECOND = 20;

        public static byte[] Build(DateTime start, int profileCount, byte[] audioNote, byte[] audioEvent)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);

            w.Write((ushort)1);                          // run number
            w.Write(new byte[2 + 16]);                   // record size, section sizes
            w.Write((uint)profileCount);
            w.Write((ushort)1);                          // pause events
            w.Write((ushort)1);                          // audio events
            w.Write((ushort)1);                          // audio event recordings
            w.Write((byte)0x80);                         // audio note recorded
            w.Write(new byte[1 + 2]);                    // pad, range offset
            w.Write(Time(start));
            w.Write((uint)profileCount * 100);           // run duration, 10 ms units
            w.Write((uint)(profileCount - PAUSE_LENGTH) * 100);
            w.Write(new byte[6]);
            w.Write(Text("Line one", 33));
            w.Write(Text("Line two", 33));
            w.Write((ushort)480);                        // projected work duration, minutes
            w.Write((byte)0x80);                         // dosimeter 1 American
            w.Write(new byte[] { 0, 5, (byte)THRESHOLD, 90, 85, 0 });
            w.Write(Text("OSHA", 20));
            w.Write(new byte[2 * 25 + 1 + 4 + 2 + 2]);   // dosimeters 2 and 3, displayed values
            w.Write(Level(LAEQ + 3));                    // LCeq
            w.Write(Level(LAEQ));
            w.Write(new byte[2 + 72 + 2 + 36 + 2 * 116 + 2 + 6 + 8 + 4 + 24 + 2 + 14 + 2 + 14 + 1 + 1 + 3 * 18 + 2 * 10]);

            for (int i = 0; i < profileCount; i++)
            {
                double level = 70 + i % 10;
                w.Write((ushort)(Level(level + 2) | (i % 2 == 0 ? 0x8000 : 0)));   // LCeq, motion
                w.Write(Level(level));                   // LAeq
                w.Write(Level(level - 1));               // LAVG Q5
                w.Write(Level(level - 2));               // LAVG Q3
                w.Write(Level(level + 30));              // LZpk
                w.Write(Level(level + 25));              // LCpk
                w.Write(Level(level + 5));               // LAFmax
                w.Write(Level(level + 4));               // LASmax
            }

            WriteEvent(w, 0x01, start.AddSeconds(PAUSE_SECOND), PAUSE_LENGTH);
            WriteEvent(w, 0x02, start.AddSeconds(AUDIO_SECOND), 2);
            w.Write(audioNote);
            w.Write(audioEvent);

            return stream.ToArray();
        }

        /// <summary>
        /// A wav file's bytes: the RIFF header, its length, then that many bytes.
        /// </summary>
        public static byte[] Wav(byte[] body)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write((uint)body.Length);
            w.Write(body);
            return stream.ToArray();
        }

        public static ushort Level(double dB)
        {
            return (ushort)Math.Round(dB * 320);
        }

        public static byte[] Time(DateTime time)
        {
            return new byte[] { (byte)(time.Year - 2000), (byte)time.Month, (byte)time.Day, (byte)time.Hour, (byte)time.Minute, (byte)time.Second };
        }

        private static void WriteEvent(BinaryWriter w, byte type, DateTime time, int seconds)
        {
            w.Write(type);
            w.Write((byte)0);
            w.Write(Time(time));
            w.Write((uint)seconds * 100);
        }

        private static byte[] Text(string text, int width)
        {
            byte[] bytes = new byte[width];
            Encoding.ASCII.GetBytes(text, 0, text.Length, bytes, 0);
            return bytes;
        }
    }
}
