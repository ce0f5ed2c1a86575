/*
 * Checks the parsers of the instrument's binary records. They are fed from a built result in the
 * order the instrument sends them: the cumulative record, one profile record per second, then
 * event records. Other tests check that too-short input leaves each record invalid and that adding
 * profile records into a total gives energy means, maxima and motion. BinaryToDateTime is checked
 * to turn unset or impossible times into DateTime.MinValue.
 */
using System;
using System.IO;
using dBadge2_Download_Utility.InstrumentModel;
using Xunit;

namespace dBadge2_Download_Utility.Tests
{
    public class RecordTests
    {
        private static readonly DateTime START = new DateTime(2026, 1, 5, 10, 0, 0);

        [Fact]
        public void RecordsParseInTheOrderTheInstrumentSendsThem()
        {
            // All the records share one reader, so each record constructor starts where the
            // previous one stopped, which is why the order of the calls matters.
            BinaryReader reader = new BinaryReader(new MemoryStream(ResultBuilder.Build(START, 2, ResultBuilder.Wav(new byte[0]), ResultBuilder.Wav(new byte[0]))));

            Instrument.CumulativeRecord cumulative = new Instrument.CumulativeRecord(reader);
            Assert.True(cumulative.valid);
            Assert.Equal(START, cumulative.startTime);
            Assert.Equal(START.AddSeconds(2), cumulative.endTime);
            Assert.Equal(2u, cumulative.profileRecordCount);
            Assert.True(cumulative.audioNoteRecorded && cumulative.d1AmericanEnabled && !cumulative.d2Enabled);
            Assert.Equal(ResultBuilder.LAEQ, cumulative.laeq);
            Assert.Equal(ResultBuilder.LAEQ + 3, cumulative.lceq);
            Assert.Equal("Line two", cumulative.userTextLine2);
            Assert.Equal("OSHA", cumulative.d1CustomName);
            Assert.Equal(Instrument.E_EXCHANGE_RATE.E_ER_5, cumulative.d1ExchangeRate);
            Assert.Equal("08:00:00", cumulative.projectedWorkDuration.ToString());
            Assert.True(cumulative.calBeforeRun.valid);

            // A profile record needs its own time and the cumulative record's rangeOffset; the
            // second record is given START plus one second.
            Instrument.ProfileRecord first = new Instrument.ProfileRecord(reader, START, cumulative.rangeOffset);
            Assert.True(first.valid);
            Assert.Equal(Instrument.ProfileRecord.EMotionSensor.EMS_MOVED, first.motionSensor);
            Assert.Equal(72.0, first.lceq);
            Assert.Equal(95.0, first.lcpk);
            Instrument.ProfileRecord second = new Instrument.ProfileRecord(reader, START.AddSeconds(1), cumulative.rangeOffset);
            Assert.Equal(Instrument.ProfileRecord.EMotionSensor.EMS_NOT_MOVED, second.motionSensor);
            Assert.Equal(71.0, second.laeq);

            Instrument.EventRecord pause = new Instrument.EventRecord(reader);
            Assert.True(pause.valid);
            Assert.Equal(Instrument.EventRecord.EEventType.EET_PAUSE, pause.eventType);
            Assert.Equal(START.AddSeconds(ResultBuilder.PAUSE_SECOND), pause.time);
            Assert.Equal(ResultBuilder.PAUSE_LENGTH, pause.duration.TotalSeconds);
        }

        [Fact]
        public void ShortReadLeavesRecordsInvalid()
        {
            byte[] bytes = ResultBuilder.Build(START, 1, new byte[0], new byte[0]);
            // 600 bytes cut the cumulative record short, and 15 and 11 zero bytes are too few for
            // a profile record and an event record.
            Assert.False(new Instrument.CumulativeRecord(new BinaryReader(new MemoryStream(bytes, 0, 600))).valid);
            Assert.False(new Instrument.ProfileRecord(new BinaryReader(new MemoryStream(new byte[15])), START, 0).valid);
            Assert.False(new Instrument.EventRecord(new BinaryReader(new MemoryStream(new byte[11]))).valid);
        }

        [Fact]
        public void MinuteTotalIsTheEnergyMeanAndKeepsMaximaAndMotion()
        {
            Instrument.ProfileRecord total = Profile(80, moved: false);
            total.AddToTotal(Profile(90, moved: true));
            total.Recalculate();

            // 80 and 90 dB give 10·log10((10^8 + 10^9) / 2) ≈ 87.4 dB, not the 85 an arithmetic
            // mean would give.
            Assert.Equal(10 * Math.Log10((1e8 + 1e9) / 2), total.laeq, 9);
            Assert.Equal(10 * Math.Log10((Math.Pow(10, 8.2) + Math.Pow(10, 9.2)) / 2), total.lceq, 9);
            // lcpk keeps the larger of 105 and 115, and one moved record is enough to mark the
            // total as moved.
            Assert.Equal(115.0, total.lcpk);
            Assert.Equal(2, total.sample_count);
            Assert.Equal(Instrument.ProfileRecord.EMotionSensor.EMS_MOVED, total.motionSensor);

            Instrument.ProfileRecord alone = Profile(75, moved: false);
            // A total of a single record recalculates to that record's own level, 75.
            alone.Recalculate();
            Assert.Equal(75.0, alone.lavgQ5, 9);
        }

        private static Instrument.ProfileRecord Profile(double laeq, bool moved)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            // Writes lceq at laeq + 2 in the first word, with 0x8000 as the moved flag, then seven
            // levels; the +25 level is the one read as lcpk, as 70 + 25 = 95 in the first test
            // shows.
            w.Write((ushort)(ResultBuilder.Level(laeq + 2) | (moved ? 0x8000 : 0)));
            foreach (double level in new[] { laeq, laeq, laeq, laeq + 30, laeq + 25, laeq + 5, laeq + 4 })
            {
                w.Write(ResultBuilder.Level(level));
            }
            stream.Position = 0;
            return new Instrument.ProfileRecord(new BinaryReader(stream), START, 0);
        }

        [Fact]
        public void BinaryToDateTimeMapsUnsetAndInvalidTimesToMinValue()
        {
            // The six bytes run from the year down to the seconds; all zeros and a month of 13
            // both give MinValue rather than an exception.
            Assert.Equal(DateTime.MinValue, Instrument.BinaryToDateTime(new byte[6]));
            Assert.Equal(DateTime.MinValue, Instrument.BinaryToDateTime(new byte[] { 26, 13, 1, 0, 0, 0 }));
            Assert.Equal(new DateTime(2010, 3, 15, 8, 30, 0), Instrument.BinaryToDateTime(new byte[] { 10, 3, 15, 8, 30, 0 }));
        }
    }
}
