/*
 * Talks to an instrument over a serial port using text commands framed as "<command(data)>", and
 * decodes the binary records it produces into plain objects. An Instrument is built with a port
 * name and opened with Open. ReadDeviceStatus then runs a fixed series of queries and caches an
 * InstrumentStatus, which RequestResultDownload needs before it will accept a result index. Each
 * reply is gathered by ReadMessageString and split by InstrumentMessage into command, data and
 * return code. Binary records are parsed by the BinaryReader constructors of CumulativeRecord,
 * ProfileRecord and EventRecord, which consume fields in strict stream order and share the static
 * time and duration helpers.
 */
using static dBadge2_Download_Utility.SnapProtocolModel.Snap;
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace dBadge2_Download_Utility.InstrumentModel
{
    /// <summary>
    /// Holds the serial port, the cached status and the protocol helpers. Every I/O method checks
    /// port.IsOpen first, so Open must succeed before any command is sent. All reads poll the port
    /// against a deadline rather than blocking.
    /// </summary>
    public class Instrument
    {
        /// <summary>
        /// Snapshot of what ReadDeviceStatus learned from the device. A new instance replaces the
        /// cached one only when every query in that sequence succeeds.
        /// </summary>
        public class InstrumentStatus
        {
            public const string SERIAL_NUMBER_FORMAT = "0000000";

            /// <summary>
            /// Set to true by ReadDeviceStatus. A freshly constructed status leaves it false.
            /// </summary>
            public bool found;
            public string portName = string.Empty;
            /// <summary>
            /// Formatting 0 with the seven-zero pattern gives a default of seven zeros, the same
            /// width ReadDeviceStatus uses for real numbers.
            /// </summary>
            public string serialNumber = string.Format("{0:" + SERIAL_NUMBER_FORMAT + "}", 0);
            /// <summary>
            /// Range-checked against E_IS_MIN..E_IS_MAX before assignment, so only E_IS_NOT_IS or
            /// E_IS_IS is ever stored by ReadDeviceStatus.
            /// </summary>
            public E_IS_VARIANT isVariant;
            public int numberOfResults = 0;
            /// <summary>
            /// Written by RequestResultDownload with the byte count the device reported for the
            /// result just requested.
            /// </summary>
            public uint bytesInNextResult = 0;
            public string firmwareVersion = string.Empty;
            public string deviceType = string.Empty;
            public string downloadPath = string.Empty;

            /// <summary>
            /// Numeric view of serialNumber for sorting or comparison. Leading zeros parse away, so
            /// "0001234" gives 1234.0, and any text that does not parse gives 0.0.
            /// </summary>
            public double SerialNumberAsDouble
            {
                get
                {
                    double d;
                    if (Double.TryParse(serialNumber, out d)) {
                        return d;
                    }

                    return 0.0;
                }
            }
        };

        /// <summary>
        /// Parsed form of one framed reply such as "&lt;003(1234567)&gt;", which gives Command
        /// "003" and Data "1234567". Built only by the string constructor, and after that it cannot
        /// be changed.
        /// </summary>
        public class InstrumentMessage
        {
            private bool valid = false;
            private string command = string.Empty;
            private string data = string.Empty;

            /// <summary>
            /// Numeric codes a device can put after "ERR". MIN and MAX are aliases used only for
            /// the range check in the parser, so values outside 0..7 make the message invalid.
            /// </summary>
            public enum EReturnCode
            {
                E_RETURN_CODE_OK = 0,
                E_RETURN_CODE_MALFORMED_COMMAND,
                E_RETURN_CODE_UNRECOGNIZED_COMMAND,
                E_RETURN_CODE_MISSING_COMMAND,
                E_RETURN_CODE_BUFFER_OVERRUN,
                E_RETURN_CODE_BAD_DATA,
                E_RETURN_CODE_SECURITY_LOCKED,
                E_RETURN_CODE_OPTION_NOT_SUPPORTED,

                E_RETURN_CODE_MIN = 0,
                E_RETURN_CODE_MAX = 7,
            };


            /// <summary>
            /// Never assigned unless data is "OK" or a valid ERR code, so it keeps its default of
            /// 0, E_RETURN_CODE_OK, for ordinary data replies. ReadDeviceStatus relies on this when
            /// it checks for OK on replies that carry a value.
            /// </summary>
            private EReturnCode returnCode;

            public InstrumentMessage()
            {

            }

            /// <summary>
            /// A null input returns at once and leaves the message invalid. Missing brackets leave
            /// command or data empty but do not by themselves make the message invalid.
            /// </summary>
            public InstrumentMessage(string message)
            {
                if (message == null)
                {
                    return;
                }

                int commandStart = message.IndexOf(PROTOCOL_MESSAGE_START_CHAR);
                int commandEnd = message.IndexOf(PROTOCOL_MESSAGE_END_CHAR);

                int dataStart = message.IndexOf(PROTOCOL_DATA_START_CHAR);
                int dataEnd = message.IndexOf(PROTOCOL_DATA_END_CHAR);

                // The command is the text between '<' and '(', so it is extracted only when '('
                // comes after '<'.
                if (commandStart >= 0 && dataStart > commandStart)
                {
                    command = message.Substring(commandStart + 1, dataStart - (commandStart + 1));
                }

                // The data is the text between '(' and ')'. Empty parentheses yield an empty
                // string.
                if (dataStart >= 0 && dataEnd > dataStart)
                {
                    data = message.Substring(dataStart + 1, dataEnd - (dataStart + 1));
                }

                if (data.Equals(PROTOCOL_RESULT_OK_STR))
                {
                    returnCode = EReturnCode.E_RETURN_CODE_OK;
                }

                // For an error reply, one character after "ERR" is skipped before the code is
                // parsed. So "ERR:2" reads 2 and gives E_RETURN_CODE_UNRECOGNIZED_COMMAND.
                if (data.StartsWith(PROTOCOL_RESULT_ERR_STR))
                {
                    int returnCodeInt;
                    if (!Int32.TryParse(data.Substring(PROTOCOL_RESULT_ERR_STR.Length + 1), out returnCodeInt))
                    {
                        return;
                    }
                    // A code that does not parse, or that falls outside MIN..MAX, returns before
                    // valid is set, so the whole message is rejected.
                    if (returnCodeInt < (int)EReturnCode.E_RETURN_CODE_MIN || returnCodeInt > (int)EReturnCode.E_RETURN_CODE_MAX)
                    {
                        return;
                    }

                    returnCode = (EReturnCode)returnCodeInt;
                }

                // Reached for OK replies, valid ERR replies, and any other data. Valid therefore
                // means only that the framing and any error code made sense.
                valid = true;
            }

            public bool Valid
            {
                get { return valid; }
            }

            public string Command
            {
                get { return command; }
            }

            public string Data
            {
                get { return data; }
            }

            public EReturnCode ReturnCode
            {
                get { return returnCode; }
            }
        };

        /// <summary>
        /// The MIN and MAX aliases share values with real members and serve as inclusive bounds for
        /// range checks.
        /// </summary>
        public enum E_IS_VARIANT
        {
            E_IS_NOT_IS = 0,
            E_IS_IS = 1,

            E_IS_MIN = 0,
            E_IS_MAX = 1,
        };

        public enum E_OCTAVE_FREQ_WEIGHT
        {
            E_OFW_Z = 0,
            E_OFW_A = 1,

            E_OFW_MIN = 0,
            E_OFW_MAX = 1,
        };

        public enum E_OCTAVE_TIME_WEIGHT
        {
            E_OTW_SLOW = 0,
            E_OTW_FAST = 1,

            E_OTW_MIN = 0,
            E_OTW_MAX = 1,
        };

        /// <summary>
        /// Values are the numbers themselves (3 and 5), not indexes. A byte cast into this type is
        /// not checked, so other numbers can appear in parsed records.
        /// </summary>
        public enum E_EXCHANGE_RATE
        {
            E_ER_3 = 3,
            E_ER_5 = 5,

            E_ER_MIN = 3,
            E_ER_MAX = 5,
        };

        /// <summary>
        /// Values follow declaration order from 0, so E_DS_CUSTOM is 6, which matches E_DS_MAX.
        /// </summary>
        public enum E_DOSIMETER_SETUP
        {
            E_DS_OSHA_HC = 0,
            E_DS_OSHA_PEL,
            E_DS_NIOSH_ACGIH,
            E_DS_MSHA,
            E_DS_ISO9612,
            E_DS_ISO_AUS_NZ_LEQ,
            E_DS_CUSTOM,

            E_DS_MIN = 0,
            E_DS_MAX = 6,
        };

        /// <summary>
        /// Bit flags that can be combined. E_DDV_MIN and E_DDV_MAX alias the lowest and highest
        /// flag bits and are not extra options.
        /// </summary>
        [Flags]
        public enum E_DISPLAYED_DOSE_VALUES
        {
            E_DDV_LAVG = 0x00000001,
            E_DDV_TWA8HRS = 0x00000002,
            E_DDV_PROJ_TWA8HRS = 0x00000004,
            E_DDV_DOSE = 0x00000008,
            E_DDV_PROJ_DOSE = 0x00000010,
            E_DDV_LAS_EXCEEDANCE = 0x00000020,
            E_DDV_TIME_TO_100_DOSE = 0x00000040,
            E_DDV_LEPD = 0x00000080,
            E_DDV_PROJ_LEPD = 0x00000100,
            E_DDV_LEX8HRS = 0x00000200,
            E_DDV_PROJ_LEX8HRS = 0x00000400,
            E_DDV_PA2HRS = 0x00000800,
            E_DDV_PA2SEC = 0x00001000,
            E_DDV_ISO_DOSE = 0x00002000,
            E_DDV_PROJ_ISO_DOSE = 0x00004000,
            E_DDV_ISO_EXPOSURE_POINTS = 0x00008000,
            E_DDV_PROJ_ISO_EXPOSURE_POINTS = 0x00010000,

            E_DDV_MIN = 0x00000001,
            E_DDV_MAX = 0x00010000,
        };

        /// <summary>
        /// Bit flags with the same layout rule as the dose values. E_DGV_MAX aliases the highest
        /// flag bit, 0x800.
        /// </summary>
        [Flags]
        public enum E_DISPLAYED_GENERAL_VALUES
        {
            E_DGV_LAS = 0x00000001,
            E_DGV_LAF = 0x00000002,
            E_DGV_LAEQ = 0x00000004,
            E_DGV_LCEQ = 0x00000008,
            E_DGV_LAIEQ = 0x00000010,
            E_DGV_LAPK = 0x00000020,
            E_DGV_LCPK = 0x00000040,
            E_DGV_LZPK = 0x00000080,
            E_DGV_LAFMAX = 0x00000100,
            E_DGV_LASMAX = 0x00000200,
            E_DGV_LCEQ_LAEQ = 0x00000400,
            E_DGV_MOTION_INDEX = 0x00000800,

            E_DGV_MIN = 0x00000001,
            E_DGV_MAX = 0x00000800,
        };

        /// <summary>
        /// One run's summary, decoded field by field from a binary stream in a fixed byte layout.
        /// Nested records read their own slices of the same reader in sequence, so the order of
        /// reads is the layout itself.
        /// </summary>
        public class CumulativeRecord
        {
            /// <summary>
            /// Reads 116 bytes: an 8-byte fixed-point total, then 20 bins of 5 bytes each, then an
            /// 8-byte fixed-point tail value.
            /// </summary>
            public class HistogramRecord
            {
                public bool valid;

                public const int BIN_COUNT = 20;

                public double totalDose;

                public double[] bins = new double[BIN_COUNT];

                public double ninetyAndOver;

                public HistogramRecord()
                {
                }

                /// <summary>
                /// BinaryReader.ReadBytes returns a shorter array at the end of the stream instead
                /// of throwing. A truncated stream can therefore still mark this record valid, with
                /// the missing high bytes counted as zero.
                /// </summary>
                public HistogramRecord(BinaryReader brIn)
                {
                    if (brIn == null) {
                        return;
                    }

                    try {
                        byte[] fixedPointBytes = brIn.ReadBytes(8);
                        this.totalDose = FixedPointToDouble(fixedPointBytes);

                        for (int i = 0; i < BIN_COUNT; i++) {
                            fixedPointBytes = brIn.ReadBytes(5);
                            this.bins[i] = FixedPointToDouble(fixedPointBytes);
                        }

                        fixedPointBytes = brIn.ReadBytes(8);
                        this.ninetyAndOver = FixedPointToDouble(fixedPointBytes);
                    }
                    catch (Exception) {
                        return;
                    }

                    this.valid = true;
                }

                /// <summary>
                /// Convert a byte sequence  to a double, where 
                /// the byte array is fixed point bytes with 
                /// the least significant bits first.
                /// </summary>
                /// <param name="bytes"></param>
                /// <returns></returns>
                public static double FixedPointToDouble(byte[] bytes)
                {
                    int exponent = -8;
                    double value = 0.0;

                    for (int i = 0; i < bytes.Length; i++) {
                        value += bytes[i] * Math.Pow(2.0, exponent);
                        exponent += 8;
                    }

                    return value;
                }
            };

            /// <summary>
            /// Nine octave-band levels read as raw 16-bit counts. A- and C-weighted copies are
            /// derived by adding fixed per-band offsets.
            /// </summary>
            public class OctaveRecord
            {
                public bool valid;

                public const int OCTAVE_COUNT = 9;

                /// <summary>
                /// Band labels in the same index order as octaves and both weighting tables. All
                /// four arrays must stay at OCTAVE_COUNT entries.
                /// </summary>
                public static readonly string[] OCTAVE_BANDS = { "31.5Hz", "63Hz", "125Hz", "250Hz", "500Hz", "1KHz", "2KHz", "4KHz", "8KHz" };

                public static readonly double[] A_WEIGHTING = { -39.4, -26.2, -16.1, -8.6, -3.2, 0.0, 1.2, 1.0, (-1.1) };

                public static readonly double[] C_WEIGHTING = { -3, -0.8, -0.2, 0.0, 0.0, 0.0, -0.2, -0.8, -3 };

                public double[] octaves = new double[OCTAVE_COUNT];

                public OctaveRecord()
                {
                }

                /// <summary>
                /// Reads 18 bytes, nine little-endian UInt16 values, each divided by 320. For
                /// example, a raw value of 28800 becomes 90.0.
                /// </summary>
                public OctaveRecord(BinaryReader brIn)
                {
                    if (brIn == null) {
                        return;
                    }

                    try {
                        for (int i = 0; i < OCTAVE_COUNT; i++) {
                            octaves[i] = brIn.ReadUInt16() / FACTOR_320;
                        }
                    }
                    catch (Exception) {
                        return;
                    }

                    this.valid = true;
                }

                /// <summary>
                /// Returns a new record whose band i is this band plus A_WEIGHTING[i]. For example,
                /// 90.0 at 31.5Hz becomes 50.6. This record is not modified.
                /// </summary>
                public CumulativeRecord.OctaveRecord ApplyAWeighting()
                {
                    CumulativeRecord.OctaveRecord newRecord = new CumulativeRecord.OctaveRecord();

                    for (int i = 0; i < OCTAVE_COUNT; i++) {
                        newRecord.octaves[i] = this.octaves[i] + OctaveRecord.A_WEIGHTING[i];
                    }

                    return newRecord;
                }

                /// <summary>
                /// Same as ApplyAWeighting but with the C_WEIGHTING offsets, so the 1KHz band
                /// passes through unchanged.
                /// </summary>
                public CumulativeRecord.OctaveRecord ApplyCWeighting()
                {
                    CumulativeRecord.OctaveRecord newRecord = new CumulativeRecord.OctaveRecord();

                    for (int i = 0; i < OCTAVE_COUNT; i++) {
                        newRecord.octaves[i] = this.octaves[i] + OctaveRecord.C_WEIGHTING[i];
                    }

                    return newRecord;
                }
            }

            /// <summary>
            /// Reads 10 bytes: a 16-bit level over 320, a 6-byte timestamp, a signed position byte,
            /// and one padding byte.
            /// </summary>
            public class CalibrationRecord
            {
                public bool valid;

                public double spl;

                public DateTime time;

                public double potPosition;

                public CalibrationRecord()
                {
                }

                public CalibrationRecord(BinaryReader brIn)
                {
                    if (brIn == null) {
                        return;
                    }

                    try {
                        spl = brIn.ReadUInt16() / FACTOR_320;
                        time = BinaryToDateTime(brIn.ReadBytes(6));
                        // The signed byte is divided by 20, so -40 gives -2.0 and 100 gives 5.0.
                        potPosition = brIn.ReadSByte() / 20.0;
                        // Consumes the trailing padding byte so that the next record starts on its
                        // own first byte.
                        brIn.ReadBytes(1);
                    }
                    catch (Exception) {
                        return;
                    }

                    valid = true;
                }

                public string BlankedTime
                {
                    get
                    {
                        // When the time is DateTime.MinValue, the time is returned 
                        // with its '0' and '1' characters replaced with '-'. This 
                        // prevents an unset time from being displayed as a real date.
                        if (time == DateTime.MinValue) {
                            return time.ToString().Replace('0', '-').Replace('1', '-');
                        }

                        return time.ToString();
                    }
                }
            }

            /// <summary>
            /// Covers only the fields this constructor reads directly. Nested histogram, octave and
            /// calibration records catch their own failures and carry their own valid flags, so
            /// check those separately.
            /// </summary>
            public bool valid;

            public UInt16 runNumber;

            public UInt16 cumulativeRecordSize;

            public UInt32 profileSize;

            public UInt32 eventSize;

            public UInt32 audioNoteSize;

            public UInt32 audioEventSize;

            public UInt32 profileRecordCount;

            public UInt16 pauseEventCount;

            public UInt16 audioEventCount;

            public UInt16 audioWavCount;

            public bool audioNoteRecorded;

            public bool batteryLow;

            public bool overload;

            public double rangeOffset;

            public DateTime startTime;

            public DateTime endTime;

            /// <summary>
            /// Each duration below is a wrapped TimeSpan, so its ToString shows total hours without
            /// rolling over at 24.
            /// </summary>
            public OneDayTimeSpan runDuration;

            public OneDayTimeSpan measurementDuration;

            public OneDayTimeSpan pauseDuration;

            public string userTextLine1;

            public string userTextLine2;

            public OneDayTimeSpan projectedWorkDuration;

            public bool d2Enabled;

            public bool d3Enabled;

            public bool d1EuropeanEnabled;

            public bool d1AmericanEnabled;

            public double d1IsoCriterion;

            public E_EXCHANGE_RATE d1ExchangeRate;

            public double d1Threshold;

            public double d1Criterion;

            public double d1ExceedanceLevel;

            public E_DOSIMETER_SETUP d1Setup;

            public string d1CustomName;

            public E_EXCHANGE_RATE d2ExchangeRate;

            public double d2Threshold;

            public double d2Criterion;

            public double d2ExceedanceLevel;

            public E_DOSIMETER_SETUP d2Setup;

            public string d2CustomName;

            public E_EXCHANGE_RATE d3ExchangeRate;

            public double d3Threshold;

            public double d3Criterion;

            public double d3ExceedanceLevel;

            public E_DOSIMETER_SETUP d3Setup;

            public string d3CustomName;

            public E_DISPLAYED_GENERAL_VALUES d1DisplayedGeneralValues;

            public E_DISPLAYED_DOSE_VALUES d1DisplayedDoseValues;

            public E_DISPLAYED_DOSE_VALUES d2DisplayedDoseValues;

            public E_DISPLAYED_DOSE_VALUES d3DisplayedDoseValues;

            public double lceq;

            public double laeq;

            public double laieq;

            public double lzpk;

            public DateTime lzpkTime;

            public double lcpk;

            public DateTime lcpkTime;

            public double lapk;

            public DateTime lapkTime;

            public double lasmax;

            public DateTime lasmaxTime;

            public double lafmax;

            public DateTime lafmaxTime;

            public double laimax;

            public DateTime laimaxTime;

            public double lasmin;

            public DateTime lasminTime;

            public double lafmin;

            public DateTime lafminTime;

            public double laimin;

            public DateTime laiminTime;

            public double motionIndexPercentage;

            public OneDayTimeSpan d1LasExceedance;

            public OneDayTimeSpan d2LasExceedance;

            public OneDayTimeSpan d3LasExceedance;

            public UInt32 lcpkOver135Duration;

            public UInt32 lcpkOver137Duration;

            public UInt32 lcpkOver140Duration;

            public OneDayTimeSpan overloadDuration;

            public OneDayTimeSpan underRangeDuration;

            public OneDayTimeSpan over140Duration;

            public HistogramRecord q5LavgHistogram;

            public HistogramRecord q3LavgHistogram;

            public double d1Lavg;

            public double d1Twa8Hrs;

            public double d1ProjTwa8Hrs;

            public double d1Dose;

            public double d1ProjDose;

            public double d1Lex8Hrs;
            public double d1ProjLex8Hrs;
            public double d1Lepd;
            public double d1ProjLepd;

            public double d1Pa2Hrs;

            public double d1Pa2Sec;

            public double d1IsoDose;

            public double d1ProjIsoDose;

            public double d1IsoExposurePoints;

            public double d1ProjIsoExposurePoints;

            public double d2Lavg;

            public double d2Twa8Hrs;

            public double d2ProjTwa8Hrs;

            public double d2Dose;

            public double d2ProjDose;

            public double d3Lavg;

            public double d3Twa8Hrs;

            public double d3ProjTwa8Hrs;

            public double d3Dose;

            public double d3ProjDose;

            public bool octavesEnabled;

            public E_OCTAVE_FREQ_WEIGHT octaveFreqWeight;

            public E_OCTAVE_TIME_WEIGHT octaveTimeWeight;

            public OctaveRecord laeqOctave;
            public OctaveRecord lafmaxOctave;
            public OctaveRecord lasmaxOctave;

            public OctaveRecord lceqOctave;
            public OctaveRecord lcfmaxOctave;
            public OctaveRecord lcsmaxOctave;

            public OctaveRecord lzeqOctave;
            public OctaveRecord lzfmaxOctave;
            public OctaveRecord lzsmaxOctave;

            public CalibrationRecord calBeforeRun;
            public CalibrationRecord calAfterRun;

            public CumulativeRecord()
            {
                
            }

            /// <summary>
            /// Reads the whole record in the exact on-wire order. Multi-byte integers and floats
            /// are little-endian, as BinaryReader always reads them. If any read throws, the
            /// constructor returns with valid false and with the fields read before the failure
            /// already filled in.
            /// </summary>
            public CumulativeRecord(BinaryReader brIn) : this()
            {
                if (brIn == null) {
                    return;
                }

                try {
                    runNumber = brIn.ReadUInt16();
                    cumulativeRecordSize = brIn.ReadUInt16();
                    profileSize = brIn.ReadUInt32();
                    eventSize = brIn.ReadUInt32();
                    audioNoteSize = brIn.ReadUInt32();
                    audioEventSize = brIn.ReadUInt32();
                    profileRecordCount = brIn.ReadUInt32();
                    pauseEventCount = brIn.ReadUInt16();
                    audioEventCount = brIn.ReadUInt16();
                    audioWavCount = brIn.ReadUInt16();
                    // One byte of status bits: 0x80 marks a recorded audio note, 0x10 low battery,
                    // and 0x20 overload. The other bits are ignored.
                    byte flags = brIn.ReadByte(); 
                    audioNoteRecorded = (flags & 0x80) == 0x80;
                    batteryLow = (flags & 0x10) == 0x10;
                    overload = (flags & 0x20) == 0x20;
                    // Padding byte that keeps the following fields aligned with the layout.
                    brIn.ReadByte();
                    rangeOffset = brIn.ReadUInt16() / FACTOR_320;
                    // Timestamps are 6 bytes each, decoded by BinaryToDateTime. An all-zero or
                    // impossible timestamp becomes DateTime.MinValue.
                    startTime = BinaryToDateTime(brIn.ReadBytes(6));
                    // Durations come as counts of 10 ms. For example, a count of 150 becomes
                    // 15,000,000 ticks, which is 1.5 seconds.
                    runDuration = new OneDayTimeSpan(TenMsCountToTicks(brIn.ReadUInt32()));
                    measurementDuration = new OneDayTimeSpan(TenMsCountToTicks(brIn.ReadUInt32()));
                    // The end time is not stored in the stream. It is derived as the start time
                    // plus the run duration.
                    endTime = startTime.AddTicks(runDuration.Ticks);
                    // The pause time is the part of the run that was not measured: run duration
                    // minus measurement duration.
                    pauseDuration = new OneDayTimeSpan(runDuration.Ticks - measurementDuration.Ticks);
                    // Six reserved bytes, skipped to keep later offsets correct.
                    brIn.ReadBytes(6);
                    // Fixed 33-byte text fields decoded with the system default code page.
                    // Trailing NUL padding is trimmed, so a field that is entirely NUL becomes
                    // empty.
                    userTextLine1 = Encoding.Default.GetString(brIn.ReadBytes(33)).TrimEnd(new char[] { '\0' });
                    userTextLine2 = Encoding.Default.GetString(brIn.ReadBytes(33)).TrimEnd(new char[] { '\0' });

                    // Stored as whole minutes. The cast to long before multiplying matters,
                    // because 65535 minutes in ticks far exceeds int range. For example, 480
                    // becomes 8 hours.
                    projectedWorkDuration = new OneDayTimeSpan((long)brIn.ReadUInt16() * 60 * 1000 * TICKS_PER_MS);

                    // The flags byte is reused for a second bit set: 0x1 enables the second dose
                    // setup, 0x2 the third, 0x40 and 0x80 two display modes for the first.
                    flags = brIn.ReadByte();
                    d2Enabled = (flags & 0x1) == 0x1;
                    d3Enabled = (flags & 0x2) == 0x2;
                    d1EuropeanEnabled = (flags & 0x40) == 0x40;
                    d1AmericanEnabled = (flags & 0x80) == 0x80;
                    d1IsoCriterion = brIn.ReadByte();
                    // Cast straight from the byte without a range check, so a byte other than 3 or
                    // 5 produces an unnamed enum value.
                    d1ExchangeRate = (E_EXCHANGE_RATE)brIn.ReadByte();
                    d1Threshold = brIn.ReadByte();
                    d1Criterion = brIn.ReadByte();
                    d1ExceedanceLevel = brIn.ReadByte();
                    d1Setup = (E_DOSIMETER_SETUP)brIn.ReadByte();
                    // Each custom name is a fixed 20-byte, NUL-padded field.
                    d1CustomName = Encoding.Default.GetString(brIn.ReadBytes(20)).TrimEnd(new char[] { '\0' });
                    d2ExchangeRate = (E_EXCHANGE_RATE)brIn.ReadByte();
                    d2Threshold = brIn.ReadByte();
                    d2Criterion = brIn.ReadByte();
                    d2ExceedanceLevel = brIn.ReadByte();
                    d2Setup = (E_DOSIMETER_SETUP)brIn.ReadByte();
                    d2CustomName = Encoding.Default.GetString(brIn.ReadBytes(20)).TrimEnd(new char[] { '\0' });
                    d3ExchangeRate = (E_EXCHANGE_RATE)brIn.ReadByte();
                    d3Threshold = brIn.ReadByte();
                    d3Criterion = brIn.ReadByte();
                    d3ExceedanceLevel = brIn.ReadByte();
                    d3Setup = (E_DOSIMETER_SETUP)brIn.ReadByte();
                    d3CustomName = Encoding.Default.GetString(brIn.ReadBytes(20)).TrimEnd(new char[] { '\0' });

                    // One padding byte before the display masks. The masks then come in widths of
                    // 4, 2, 1 and 1 bytes.
                    brIn.ReadBytes(1);
                    d1DisplayedDoseValues = (E_DISPLAYED_DOSE_VALUES)brIn.ReadUInt32();
                    
                    d1DisplayedGeneralValues = (E_DISPLAYED_GENERAL_VALUES)brIn.ReadUInt16();
                    // Read from a single byte, so only the eight lowest E_DISPLAYED_DOSE_VALUES
                    // flags can be set for the second and third setups.
                    d2DisplayedDoseValues = (E_DISPLAYED_DOSE_VALUES)brIn.ReadByte();
                    d3DisplayedDoseValues = (E_DISPLAYED_DOSE_VALUES)brIn.ReadByte();
                    // Each level is a raw UInt16 divided by 320, giving steps of 1/320. Unlike
                    // profile records, no offset is added.
                    lceq = brIn.ReadUInt16() / FACTOR_320;
                    laeq = brIn.ReadUInt16() / FACTOR_320;
                    laieq = brIn.ReadUInt16() / FACTOR_320;
                    lzpk = brIn.ReadUInt16() / FACTOR_320;
                    lzpkTime = BinaryToDateTime(brIn.ReadBytes(6));
                    lcpk = brIn.ReadUInt16() / FACTOR_320;
                    lcpkTime = BinaryToDateTime(brIn.ReadBytes(6));
                    lapk = brIn.ReadUInt16() / FACTOR_320;
                    lapkTime = BinaryToDateTime(brIn.ReadBytes(6));
                    lasmax = brIn.ReadUInt16() / FACTOR_320;
                    lasmaxTime = BinaryToDateTime(brIn.ReadBytes(6));
                    lafmax = brIn.ReadUInt16() / FACTOR_320;
                    lafmaxTime = BinaryToDateTime(brIn.ReadBytes(6));
                    laimax = brIn.ReadUInt16() / FACTOR_320;
                    laimaxTime = BinaryToDateTime(brIn.ReadBytes(6));
                    lasmin = brIn.ReadUInt16() / FACTOR_320;
                    lasminTime = BinaryToDateTime(brIn.ReadBytes(6));
                    lafmin = brIn.ReadUInt16() / FACTOR_320;
                    lafminTime = BinaryToDateTime(brIn.ReadBytes(6));
                    laimin = brIn.ReadUInt16() / FACTOR_320;
                    laiminTime = BinaryToDateTime(brIn.ReadBytes(6));
                    // Two padding bytes before the exceedance durations.
                    brIn.ReadBytes(2);
                    d1LasExceedance = new OneDayTimeSpan(TenMsCountToTicks(brIn.ReadUInt32()));
                    d2LasExceedance = new OneDayTimeSpan(TenMsCountToTicks(brIn.ReadUInt32()));
                    d3LasExceedance = new OneDayTimeSpan(TenMsCountToTicks(brIn.ReadUInt32()));
                    // These three counts are kept as raw UInt32 values with no unit conversion,
                    // unlike the 10 ms durations around them.
                    lcpkOver135Duration = brIn.ReadUInt32();
                    lcpkOver137Duration = brIn.ReadUInt32();
                    lcpkOver140Duration = brIn.ReadUInt32();
                    overloadDuration = new OneDayTimeSpan(TenMsCountToTicks(brIn.ReadUInt32()));
                    underRangeDuration = new OneDayTimeSpan(TenMsCountToTicks(brIn.ReadUInt32()));
                    over140Duration = new OneDayTimeSpan(TenMsCountToTicks(brIn.ReadUInt32()));

                    // Each histogram consumes 116 bytes from the same reader, in this order.
                    q5LavgHistogram = new HistogramRecord(brIn);
                    q3LavgHistogram = new HistogramRecord(brIn);

                    // Stored in tenths, so 523 becomes 52.3.
                    motionIndexPercentage = brIn.ReadUInt16() / 10.0;
                    d1Lavg = brIn.ReadUInt16() / FACTOR_320;
                    d1Twa8Hrs = brIn.ReadUInt16() / FACTOR_320;
                    d1ProjTwa8Hrs = brIn.ReadUInt16() / FACTOR_320;
                    // Dose values are 4-byte IEEE floats, widened to double.
                    d1Dose = brIn.ReadSingle();
                    d1ProjDose = brIn.ReadSingle();
                    d1Lex8Hrs = brIn.ReadUInt16() / FACTOR_320;
                    // d1Lepd is not stored separately. It is set to the same value as d1Lex8Hrs,
                    // and the same applies to the projected pair below.
                    d1Lepd = d1Lex8Hrs;
                    d1ProjLex8Hrs = brIn.ReadUInt16() / FACTOR_320;
                    d1ProjLepd = d1ProjLex8Hrs;
                    d1Pa2Hrs = brIn.ReadSingle();
                    d1Pa2Sec = brIn.ReadSingle();
                    d1IsoDose = brIn.ReadSingle();
                    d1ProjIsoDose = brIn.ReadSingle();
                    d1IsoExposurePoints = brIn.ReadSingle();
                    d1ProjIsoExposurePoints = brIn.ReadSingle();
                    // Padding between the first setup's block and the second's. The same kind of
                    // gap follows before the third block and after it.
                    brIn.ReadBytes(2);
                    d2Lavg = brIn.ReadUInt16() / FACTOR_320;
                    d2Twa8Hrs = brIn.ReadUInt16() / FACTOR_320;
                    d2ProjTwa8Hrs = brIn.ReadUInt16() / FACTOR_320;
                    d2Dose = brIn.ReadSingle();
                    d2ProjDose = brIn.ReadSingle();
                    brIn.ReadBytes(2);
                    d3Lavg = brIn.ReadUInt16() / FACTOR_320;
                    d3Twa8Hrs = brIn.ReadUInt16() / FACTOR_320;
                    d3ProjTwa8Hrs = brIn.ReadUInt16() / FACTOR_320;
                    d3Dose = brIn.ReadSingle();
                    d3ProjDose = brIn.ReadSingle();
                    brIn.ReadBytes(1);

                    // Octave settings byte: 0x1 turns octaves on, 0x2 selects A over Z frequency
                    // weighting, and 0x4 selects fast over slow time weighting.
                    flags = brIn.ReadByte();
                    octavesEnabled = (flags & 0x1) == 0x1;
                    octaveFreqWeight = (flags & 0x2) == 0x2 ? E_OCTAVE_FREQ_WEIGHT.E_OFW_A : E_OCTAVE_FREQ_WEIGHT.E_OFW_Z;
                    octaveTimeWeight = (flags & 0x4) == 0x4 ? E_OCTAVE_TIME_WEIGHT.E_OTW_FAST : E_OCTAVE_TIME_WEIGHT.E_OTW_SLOW;

                    // Only the three Z-weighted octave sets are read from the stream, 54 bytes in
                    // all. The A and C sets are derived from them, not read.
                    lzeqOctave = new OctaveRecord(brIn);
                    lzfmaxOctave = new OctaveRecord(brIn);
                    lzsmaxOctave = new OctaveRecord(brIn);

                    laeqOctave = lzeqOctave.ApplyAWeighting();
                    lafmaxOctave = lzfmaxOctave.ApplyAWeighting();
                    lasmaxOctave = lzsmaxOctave.ApplyAWeighting();

                    lceqOctave = lzeqOctave.ApplyCWeighting();
                    lcfmaxOctave = lzfmaxOctave.ApplyCWeighting();
                    lcsmaxOctave = lzsmaxOctave.ApplyCWeighting();

                    // The two calibration records, 10 bytes each, come last in the record.
                    calBeforeRun = new CalibrationRecord(brIn);
                    calAfterRun = new CalibrationRecord(brIn);
                } 
                catch (Exception) {
                    return;
                }

                valid = true;
            }
        };

        /// <summary>
        /// One logging interval of levels, or an aggregate of several. Aggregation works in energy
        /// terms: AddToTotal sums the linear totals, and Recalculate converts the averages back to
        /// levels.
        /// </summary>
        public class ProfileRecord
        {
            public enum EMotionSensor
            {
                EMS_NOT_MOVED = 0,
                EMS_MOVED,
            };

            public bool valid;

            public EMotionSensor motionSensor;

            public double lceq;

            public double laeq;

            public double lavgQ5;

            public double lavgQ3;

            public double lzpk;

            public double lcpk;

            public double lafmax;

            public double lasmax;

            public DateTime sampleTime;

            /// <summary>
            /// Number of intervals folded into this record. The reader constructor sets it to 1,
            /// and AddToTotal increments it.
            /// </summary>
            public int sample_count;

            public double lceq_total;

            public double laeq_total;

            public double lavgQ3_total;

            public double lavgQ5_total;

            /// <summary>
            /// Equals 3.0103 / 0.30103, which is about 10.0. Dividing a level by this before taking
            /// 10^x therefore matches the 10-based energy conversion.
            /// </summary>
            private readonly double Q_OF_Q3 = 3.0103 / Math.Log10(2);
	        /// <summary>
	        /// Equals 5 / 0.30103, which is about 16.61, the divisor used for the Q5 average.
	        /// </summary>
	        private readonly double Q_OF_Q5 = 5 / Math.Log10(2);

            public ProfileRecord()
            {
            }

            /// <summary>
            /// Copies every public field, so the copy can be used as a running total without
            /// altering the source record.
            /// </summary>
            public ProfileRecord(ProfileRecord recordIn) : this()
            {
                this.valid = recordIn.valid;
                this.motionSensor = recordIn.motionSensor;
                this.lceq = recordIn.lceq;
                this.laeq = recordIn.laeq;
                this.lavgQ5 = recordIn.lavgQ5;
                this.lavgQ3 = recordIn.lavgQ3;
                this.lzpk = recordIn.lzpk;
                this.lcpk = recordIn.lcpk;
                this.lafmax = recordIn.lafmax;
                this.lasmax = recordIn.lasmax;
                this.sampleTime = recordIn.sampleTime;
                this.sample_count = recordIn.sample_count;
                this.lceq_total = recordIn.lceq_total;
                this.laeq_total = recordIn.laeq_total;
                this.lavgQ3_total = recordIn.lavgQ3_total; 
                this.lavgQ5_total = recordIn.lavgQ5_total;
            }

            /// <summary>
            /// Reads 16 bytes, eight UInt16 values. Each level is the raw value divided by 320,
            /// plus the caller's offset. The linear totals are precomputed here so that AddToTotal
            /// only has to add them.
            /// </summary>
            public ProfileRecord(BinaryReader brIn, DateTime sampleTimeIn, double offset) : this()
            {
                if (brIn == null) {
                    return;
                }

                try {
                    UInt16 rawData = brIn.ReadUInt16();
                    // The top bit of the first word is the motion flag. Only the low 15 bits form
                    // the level, so the level range is 0 to 32767/320, about 102.4, before the
                    // offset.
                    this.motionSensor = (rawData & 0x8000) == 0x8000 ? EMotionSensor.EMS_MOVED : EMotionSensor.EMS_NOT_MOVED;
                    this.lceq = (rawData & 0x7FFF) / FACTOR_320 + offset;
                    this.laeq = brIn.ReadUInt16() / FACTOR_320 + offset;
                    this.lavgQ5 = brIn.ReadUInt16() / FACTOR_320 + offset;
                    this.lavgQ3 = brIn.ReadUInt16() / FACTOR_320 + offset;
                    this.lzpk = brIn.ReadUInt16() / FACTOR_320 + offset;
                    this.lcpk = brIn.ReadUInt16() / FACTOR_320 + offset;
                    this.lafmax = brIn.ReadUInt16() / FACTOR_320 + offset;
                    this.lasmax = brIn.ReadUInt16() / FACTOR_320 + offset;
                    this.sampleTime = sampleTimeIn;
                    // Energy form of the level. For example, 80.0 gives 10^8, and 90.0 gives 10^9.
                    this.lceq_total = Math.Pow(10, this.lceq / 10);
                    this.laeq_total = Math.Pow(10, this.laeq / 10);
                    this.lavgQ3_total = Math.Pow(10, this.lavgQ3 / this.Q_OF_Q3);
                    this.lavgQ5_total = Math.Pow(10, this.lavgQ5 / this.Q_OF_Q5);
                    this.sample_count = 1;
                }
                catch (Exception) {
                    return;
                }

                valid = true;
            }

            /// <summary>
            /// Motion is sticky once seen, and the four peak/max values keep the larger of the two.
            /// The energy totals are summed. sampleTime and the averaged levels are left alone
            /// until Recalculate runs.
            /// </summary>
            public void AddToTotal(ProfileRecord recordIn)
            {
                if (recordIn.motionSensor == EMotionSensor.EMS_MOVED) {
                    this.motionSensor = EMotionSensor.EMS_MOVED;
                }

                if (recordIn.lzpk > this.lzpk) {
                    this.lzpk = recordIn.lzpk;
                }

                if (recordIn.lcpk> this.lcpk) {
                    this.lcpk = recordIn.lcpk;
                }

                if (recordIn.lafmax > this.lafmax) {
                    this.lafmax = recordIn.lafmax;
                }

                if (recordIn.lasmax > this.lasmax) {
                    this.lasmax = recordIn.lasmax;
                }

                this.lceq_total += recordIn.lceq_total;
                this.laeq_total += recordIn.laeq_total;
                this.lavgQ3_total += recordIn.lavgQ3_total;
                this.lavgQ5_total += recordIn.lavgQ5_total;
                this.sample_count++;
            }

            /// <summary>
            /// Converts each energy total back to a level using the mean over sample_count. For
            /// example, 80 and 90 sum to 1.1e9, whose half gives 10·log10(5.5e8), about 87.4. Use
            /// it only after the reader constructor or AddToTotal has made sample_count at least 1.
            /// </summary>
            public void Recalculate()
            {
                this.lceq = 10.0 * Math.Log10((1.0 / this.sample_count) * this.lceq_total);
                this.laeq = 10.0 * Math.Log10((1.0 / this.sample_count) * this.laeq_total);
                this.lavgQ3 = Q_OF_Q3 * Math.Log10((1.0 / this.sample_count) * this.lavgQ3_total);
                this.lavgQ5 = Q_OF_Q5 * Math.Log10((1.0 / this.sample_count) * this.lavgQ5_total);
            }


        };

        /// <summary>
        /// Reads 12 bytes: a type byte, a skipped byte, a 6-byte timestamp and a 10 ms duration
        /// count.
        /// </summary>
        public class EventRecord
        {
            public enum EEventType
            {
                EET_PAUSE = 0x01,
                EET_AUDIO = 0x02,
            }

            public bool valid;

            public EEventType eventType;

            public DateTime time;

            public OneDayTimeSpan duration;

            public EventRecord()
            {
            }

            public EventRecord(BinaryReader brIn) : this()
            {
                if (brIn == null) {
                    return;
                }

                try {
                    // Only the low two bits of the first byte are kept, so other bits never reach
                    // eventType. A value of 0 or 3 gives an unnamed enum value.
                    this.eventType = (EEventType)(brIn.ReadByte() & 0x03);
                    brIn.ReadByte();
                    this.time = BinaryToDateTime(brIn.ReadBytes(6));
                    this.duration = new OneDayTimeSpan(TenMsCountToTicks(brIn.ReadUInt32()));
                }
                catch (Exception) {
                    return;
                }

                valid = true;
            }
        };

        /// <summary>
        /// Wraps TimeSpan so that durations print as total hours:minutes:seconds instead of
        /// including a day part.
        /// </summary>
        public class OneDayTimeSpan
        {
            private TimeSpan ts;

            public OneDayTimeSpan()
            {
                this.ts = new TimeSpan();
            }

            public OneDayTimeSpan(long ticks)
            {
                this.ts = new TimeSpan(ticks);
            }

            public OneDayTimeSpan(int hours, int minutes, int seconds)
            {
                this.ts = new TimeSpan(hours, minutes, seconds);
            }

            public override string ToString()
            {
                // Days are folded into hours. For example, 26 h 5 min 3 s prints as "26:05:03",
                // not as one day plus 02:05:03.
                int hours = (ts.Days * 24) + ts.Hours;
                return string.Format("{0:00}:{1:00}:{2:00}", hours, ts.Minutes, ts.Seconds);
            }

            /// <summary>
            /// Gives DateTime.MinValue plus this span, which lets a duration be formatted with
            /// DateTime patterns. The span must be non-negative, because DateTime rejects negative
            /// ticks.
            /// </summary>
            public DateTime ToDateTime()
            {
                return new DateTime(ts.Ticks);
            }

            public long Ticks
            {
                get { return ts.Ticks; }
            }

            public double TotalSeconds
            {
                get { return ts.TotalSeconds; }
            }

            public double TotalMinutes
            {
                get { return ts.TotalMinutes; }
            }
        };

        /// <summary>
        /// Divisor that turns raw 16-bit counts into values with steps of 1/320.
        /// </summary>
        protected const double FACTOR_320 = 320.0;

        /// <summary>
        /// TimeSpan counts in 100 ns ticks, so one millisecond is 10,000 ticks.
        /// </summary>
        protected const int TICKS_PER_MS = 10000;

        public const int SERIAL_NUMBER_SIZE = 7;

        /// <summary>
        /// Default wait, in milliseconds, for each reply and for each raw byte read.
        /// </summary>
        public const int PROTOCOL_READ_TIMEOUT_MS = 3000;

        /// <summary>
        /// Framing characters shared by InstrumentMessage, ReadMessageString and the command
        /// strings below.
        /// </summary>
        public const char PROTOCOL_MESSAGE_START_CHAR = '<';
        public const char PROTOCOL_MESSAGE_END_CHAR = '>';

        public const char PROTOCOL_DATA_START_CHAR = '(';
        public const char PROTOCOL_DATA_END_CHAR= ')';

        private const string PROTOCOL_RESULT_OK_STR = "OK";
        private const string PROTOCOL_RESULT_ERR_STR = "ERR";

        /// <summary>
        /// Null until ReadDeviceStatus succeeds. RequestResultDownload refuses to run while it is
        /// null.
        /// </summary>
        private Instrument.InstrumentStatus status;

        public Instrument.InstrumentStatus Status
        {
            get { return this.status; }
        }

        public Instrument() { }

        public Instrument(string portNameIn) : this()
        {
            this.portName = portNameIn;
        }

        /// <summary>
        /// Reconfigures and opens the port at 115200 baud, 8 data bits, no parity, 1 stop bit. An
        /// already-open port is closed first, because SerialPort will not accept a new PortName
        /// while open. Otherwise the method waits 500 ms. Open errors are swallowed, and the return
        /// value reports whether the port ended up open.
        /// </summary>
        public bool Open()
        {
            if (this.port.IsOpen) {
                this.port.Close();
            }
            else {
                Thread.Sleep(500);
            }

            this.port.PortName = this.portName;
            this.port.BaudRate = 115200;
            this.port.DataBits = 8;
            this.port.Parity = Parity.None;
            this.port.StopBits = StopBits.One;

            try {
                this.port.Open();
            }
            catch (Exception) {
            }

            return this.port.IsOpen;
        }

        /// <summary>
        /// Waits 500 ms before closing, giving a pending write time to go out.
        /// </summary>
        public void Close()
        {
            Thread.Sleep(500);
            this.port.Close();
        }

        public bool WriteBytes(byte[] data)
        {
            if (this.port.IsOpen) {
                this.port.Write(data, 0, data.Length);
                return true;
            }

            return false;
        }

        /// <summary>
        /// WriteLine appends the port's NewLine string after the command text.
        /// </summary>
        public bool WriteString(string data)
        {
            if (this.port.IsOpen) {
                this.port.WriteLine(data);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sentinel returned by WaitForByte and used inside ReadMessageString for "no byte". It
        /// lies outside the 0–255 range of real bytes.
        /// </summary>
        private const int PROTOCOL_EOF = -1;

        /// <summary>
        /// Busy-polls the port and discards every byte until one equals byteToWaitFor, then returns
        /// that byte. The 3 s deadline is fixed at entry and is not extended by bytes that arrive.
        /// A closed port, a timeout, or an aborting or stopped thread gives PROTOCOL_EOF.
        /// </summary>
        public int WaitForByte(byte byteToWaitFor)
        {
            int readTimeoutMs = PROTOCOL_READ_TIMEOUT_MS;
            Thread currentThread = Thread.CurrentThread;

            DateTime timeout = DateTime.Now.AddMilliseconds(readTimeoutMs);

            if (this.port.IsOpen) {
                while (DateTime.Now < timeout) {
                    if (currentThread.ThreadState == ThreadState.Aborted | 
                        currentThread.ThreadState == ThreadState.AbortRequested | 
                        currentThread.ThreadState == ThreadState.Stopped
                        ) {
                        return PROTOCOL_EOF;
                    }

                    if (this.port.BytesToRead > 0) {
                        int readByte = this.port.ReadByte();
                        if (readByte == byteToWaitFor) {
                            return readByte;
                        }
                    }
                }
            }

            return PROTOCOL_EOF;
        }

        /// <summary>
        /// Waits until at least count bytes are buffered, then reads them in one call. Bytes are
        /// never consumed piecemeal, so on timeout they stay in the port buffer and null is
        /// returned.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            int readTimeoutMs = PROTOCOL_READ_TIMEOUT_MS;
            Thread currentThread = Thread.CurrentThread;

            DateTime timeout = DateTime.Now.AddMilliseconds(readTimeoutMs);

            if (this.port.IsOpen) {
                while (DateTime.Now < timeout) {
                    if (currentThread.ThreadState == ThreadState.Aborted |
                        currentThread.ThreadState == ThreadState.AbortRequested |
                        currentThread.ThreadState == ThreadState.Stopped
                        ) {
                        return null;
                    }

                    if (this.port.BytesToRead >= count) {
                        byte[] data = new byte[count];
                        this.port.Read(data, 0, count);
                        return data;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Collects a single framed message and returns it, such as "&lt;012(3)&gt;", including the
        /// brackets. Bytes before the first '&lt;' and any '&gt;' seen before it are dropped. A
        /// second '&lt;' before the closing '&gt;' returns null. The timeout covers the whole
        /// message.
        /// </summary>
        public string ReadMessageString(int timeoutMs)
        {
            if (!this.port.IsOpen) {
                return null;
            }

            Thread currentThread = Thread.CurrentThread;

            string message = string.Empty;

            bool messageStarted = false;

            DateTime timeout = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < timeout) {
                if (currentThread.ThreadState == ThreadState.Aborted |
                    currentThread.ThreadState == ThreadState.AbortRequested |
                    currentThread.ThreadState == ThreadState.Stopped
                    ) {
                    return null;
                }

                // Starts as the EOF sentinel, so a loop pass with nothing buffered simply polls
                // again.
                int c = PROTOCOL_EOF;
                if (this.port.BytesToRead > 0) {
                    c = this.port.ReadByte();
                }

                if (c != PROTOCOL_EOF) {
                    switch (c) {
                        case PROTOCOL_MESSAGE_START_CHAR: {
                            if (messageStarted) {
                                return null;
                            }

                            message += ((char)c).ToString();
                            messageStarted = true;
                        }
                        break;

                        case PROTOCOL_MESSAGE_END_CHAR: {
                            if (!messageStarted) {
                                // Inside the switch, continue resumes the polling loop, discarding
                                // a stray closing bracket.
                                continue;
                            }

                            message += ((char)c).ToString();
                            return message;
                        }

                        default: {
                            if (messageStarted) {
                                message += ((char)c).ToString();
                            }

                        }
                        break;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Sends five queries in a fixed order and waits for each reply. Any missing, invalid or
        /// non-OK reply, or a value that will not parse, returns null and keeps the previous cached
        /// status. Only a full success builds and caches a new status.
        /// </summary>
        public Instrument.InstrumentStatus ReadDeviceStatus()
        {
            if (!this.port.IsOpen) {
                return null;
            }

            this.WriteString(CMD_GET_SERIAL_NUMBER);

            Instrument.InstrumentMessage message;

            string rawMessage = this.ReadMessageString(PROTOCOL_READ_TIMEOUT_MS);

            if (rawMessage == null) {
                return null;
            }

            message = new Instrument.InstrumentMessage(rawMessage);

            if (!message.Valid || message.ReturnCode != Instrument.InstrumentMessage.EReturnCode.E_RETURN_CODE_OK) {
                return null;
            }

            uint serialNumber;
            // The serial reply must parse as an unsigned integer. It is later padded to seven
            // digits, so 1234 becomes "0001234".
            if (!UInt32.TryParse(message.Data, out serialNumber)) {
                return null;
            }

            this.WriteString(CMD_GET_MODEL);

            rawMessage = this.ReadMessageString(PROTOCOL_READ_TIMEOUT_MS);

            if (rawMessage == null) {
                return null;
            }

            message = new Instrument.InstrumentMessage(rawMessage);

            if (!message.Valid || message.ReturnCode != Instrument.InstrumentMessage.EReturnCode.E_RETURN_CODE_OK) {
                return null;
            }

            string deviceType = message.Data;

            this.WriteString(CMD_GET_NUMBER_OF_RESULTS);

            rawMessage = this.ReadMessageString(PROTOCOL_READ_TIMEOUT_MS);

            if (rawMessage == null) {
                return null;
            }

            message = new Instrument.InstrumentMessage(rawMessage);

            if (!message.Valid || message.ReturnCode != Instrument.InstrumentMessage.EReturnCode.E_RETURN_CODE_OK) {
                return null;
            }

            int numberOfResults;
            if (!Int32.TryParse(message.Data, out numberOfResults)) {
                return null;
            }

            this.WriteString(CMD_GET_FIRMWARE_VERSION);

            rawMessage = this.ReadMessageString(PROTOCOL_READ_TIMEOUT_MS);

            if (rawMessage == null) {
                return null;
            }

            message = new Instrument.InstrumentMessage(rawMessage);

            if (!message.Valid || message.ReturnCode != Instrument.InstrumentMessage.EReturnCode.E_RETURN_CODE_OK) {
                return null;
            }

            string firmwareVersion = message.Data;

            this.WriteString(CMD_GET_IS_VARIANT);

            rawMessage = this.ReadMessageString(PROTOCOL_READ_TIMEOUT_MS);

            if (rawMessage == null) {
                return null;
            }

            message = new Instrument.InstrumentMessage(rawMessage);

            if (!message.Valid || message.ReturnCode != Instrument.InstrumentMessage.EReturnCode.E_RETURN_CODE_OK) {
                return null;
            }

            int isVariant;
            if (!Int32.TryParse(message.Data, out isVariant)) {
                return null;
            }

            // Only 0 and 1 are accepted. Any other value rejects the whole status read.
            if (isVariant < (int)E_IS_VARIANT.E_IS_MIN ||
                isVariant > (int)E_IS_VARIANT.E_IS_MAX) {
                return null;
            }

            E_IS_VARIANT is_variant = (E_IS_VARIANT)isVariant;

            this.status = new InstrumentStatus();
            this.status.found = true;
            this.status.portName = this.portName;
            this.status.deviceType = deviceType;
            this.status.isVariant = is_variant;
            this.status.firmwareVersion = firmwareVersion;
            this.status.serialNumber = serialNumber.ToString(InstrumentStatus.SERIAL_NUMBER_FORMAT);
            this.status.numberOfResults = numberOfResults;

            return this.status;
        }

        /// <summary>
        /// Asks the device to prepare result resultIndex and returns its reported size in bytes.
        /// The index must lie within 0..numberOfResults-1 of the cached status. Every failure
        /// returns 0, as does a device that reports a size of 0.
        /// </summary>
        public uint RequestResultDownload(int resultIndex)
        {
            if (this.status == null) {
                return 0;
            }

            if (resultIndex < 0) {
                return 0;
            }

            if (resultIndex >= this.status.numberOfResults) {
                return 0;
            }

            if (!this.port.IsOpen) {
                return 0;
            }

            // The index is put inside the parentheses, so index 2 sends "<013(2)>".
            this.WriteString(string.Format(CMD_GET_RESULT, resultIndex));

            string rawMessage = this.ReadMessageString(PROTOCOL_READ_TIMEOUT_MS);

            if (rawMessage == null) {
                return 0;
            }

            Instrument.InstrumentMessage message = new InstrumentMessage(rawMessage);

            if (message.Valid && 
                message.ReturnCode == Instrument.InstrumentMessage.EReturnCode.E_RETURN_CODE_OK) {
                    uint bytesInResult;
                    if (uint.TryParse(message.Data, out bytesInResult)) {
                        this.status.bytesInNextResult = bytesInResult;
                        return bytesInResult;
                    }
            }

            return 0;
        }
        
        /// <summary>
        /// Converts a count of 10 ms units to ticks: count × 10 × 10,000. For example, 6000 becomes
        /// 600,000,000 ticks, one minute. Widening to long first keeps the full uint range from
        /// overflowing.
        /// </summary>
        public static long TenMsCountToTicks(uint count)
        {
            return (Convert.ToInt64(count) * 10 * TICKS_PER_MS);
        }

        /// <summary>
        /// Decodes six bytes as year offset from 2000, month, day, hour, minute and second. Null
        /// input, a wrong length, all zeros, or an impossible value such as month 13 gives
        /// DateTime.MinValue instead of throwing.
        /// </summary>
        public static DateTime BinaryToDateTime(byte[] data)
        {
            if (data == null) {
                return DateTime.MinValue;
            }

            if (data.Length != 6) {
                return DateTime.MinValue;
            }

            // Sums the bytes. The sum can only be 0 when every byte is zero.
            int zeroCount = 0;
            foreach (byte b in data) {
                zeroCount += b;
            }
            if (zeroCount == 0) {
                return DateTime.MinValue;
            }

            try {
                return (new DateTime(2000 + data[0], data[1], data[2], data[3], data[4], data[5]));
            }
            catch (Exception) {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Zero-extends 5 bytes to 8 and reads them as a UInt64. On a little-endian machine the
        /// first byte is least significant, so {0,1,0,0,0} gives 256. A null or wrong-length array
        /// gives 0.
        /// </summary>
        public static ulong FiveBytesToUInt64(byte[] data)
        {
            if (data == null) {
                return 0;
            }

            if (data.Length != 5) {
                return 0;
            }

            byte[] newData = new Byte[8];

            Array.Copy(data, 0, newData, 0, data.Length);

            try {
                return (BitConverter.ToUInt64(newData, 0));
            }
            catch (Exception) {
                return 0;
            }
        }

        private const string CMD_GET_SERIAL_NUMBER = "<003()>";
        private const string CMD_GET_MODEL = "<004()>";
        private const string CMD_GET_IS_VARIANT = "<005()>";
        private const string CMD_GET_FIRMWARE_VERSION = "<006()>";
        private const string CMD_GET_NUMBER_OF_RESULTS = "<012()>";
        private const string CMD_GET_RESULT = "<013({0})>";

        /// <summary>
        /// Sent twice by DeleteAllResults, first with argument 0 and then with 1.
        /// </summary>
        private const string CMD_DELETE_ALL_RESULTS = "<014({0})>";
        /// <summary>
        /// Longer wait for the second delete step than the 500 ms used for the first reply.
        /// </summary>
        private const int DELETE_ALL_RESULTS_MS = 5000;

        private const string CMD_SET_TIME_DATE = "<008(";
        private const string TIME_DATE_CMD_FORMAT = "{0:0000}-{1:00}-{2:00},{3:00}:{4:00}:{5:00}";

        /// <summary>
        /// Sends the PC's local time as "&lt;008(yyyy-MM-dd,HH:mm:ss)&gt;" with zero-padded fields.
        /// It waits 500 ms for a reply and treats any reply containing "OK" as success.
        /// </summary>
        public bool SetTimeDate()
        {
            string cmd = CMD_SET_TIME_DATE;

            DateTime now = DateTime.Now;
            cmd += string.Format(TIME_DATE_CMD_FORMAT, now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);

            cmd += ")";
            cmd += ">";

            if (this.WriteString(cmd)) {
                string response = this.ReadMessageString(500);
                if (response != null) {
                    if (response.Contains(PROTOCOL_RESULT_OK_STR)) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Two-step delete: the argument-0 command must be answered with OK within 500 ms before
        /// the argument-1 command is sent. The second reply may take up to DELETE_ALL_RESULTS_MS.
        /// Any failure stops the sequence and returns false.
        /// </summary>
        public bool DeleteAllResults()
        {
            string cmd = string.Format(CMD_DELETE_ALL_RESULTS, 0);
            if (this.WriteString(cmd)) {
                string response = this.ReadMessageString(500);
                if (response != null) {
                    if (response.Contains(PROTOCOL_RESULT_OK_STR)) {
                        cmd = string.Format(CMD_DELETE_ALL_RESULTS, 1);
                        if (this.WriteString(cmd)) {
                            response = this.ReadMessageString(DELETE_ALL_RESULTS_MS);
                            if (response != null && response.Contains(PROTOCOL_RESULT_OK_STR)) {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a SNAP acknowledgement carrying the NAK code and writes its bytes. Returns false
        /// when the port is closed.
        /// </summary>
        public bool SendSnapNakPacket()
        {
            SnapAckPacket ackPacket = new SnapAckPacket();
            ackPacket.Ack = E_ACK.E_ACK_NAK_RESPONSE;
            byte[] packetData = ackPacket.PacketBytes;

            return this.WriteBytes(packetData);
        }

        /// <summary>
        /// Sets the ACK code on a SnapPacket and writes its PacketBytes. Returns false when the
        /// port is closed.
        /// </summary>
        public bool SendSnapAckPacket()
        {
            SnapPacket ackPacket = new SnapPacket();
            ackPacket.Ack = E_ACK.E_ACK_ACK_RESPONSE;
            byte[] packetData = ackPacket.PacketBytes;

            return this.WriteBytes(packetData);
        }

        public SnapPacket ReadNextSnapPacket()
        {
            // SYNC is treated as the first byte of a data packet. It has already been consumed, so
            // only PacketSize - 1 further bytes are read, and the SYNC is placed back at index 0.
            int readResult = this.WaitForByte(SYNC);
            // No SYNC byte within the timeout, or an aborting thread, gives null.
            if (readResult == PROTOCOL_EOF) {
                return null;
            }

            SnapDataPacket dpTemplate = new SnapDataPacket();

            // The byte count comes from a fresh SnapDataPacket, so every packet read has that
            // fixed size. This second read gets its own 3 s deadline.
            byte[] packetBytes = this.ReadBytes(dpTemplate.PacketSize - 1);
            if (packetBytes == null) {
                return null;
            }

            // Read all the bytes that should come from the protocol in a valid packet.
            byte[] bytes = new Byte[dpTemplate.PacketSize];
            bytes[0] = (byte)readResult;
            Array.Copy(packetBytes, 0, bytes, 1, packetBytes.Length);

            // The packet object decides whether the assembled bytes are acceptable. A refusal
            // returns null, and those bytes have already been consumed from the port.
            if (!dpTemplate.ReplaceBytes(bytes)) {
                return null;
            }

            // Returns the template object itself, now holding the received bytes.
            return dpTemplate;

        }

        private string portName = string.Empty;
        /// <summary>
        /// One SerialPort for the object's lifetime. Open reconfigures it in place rather than
        /// creating a new one.
        /// </summary>
        private SerialPort port = new SerialPort();
        /// <summary>
        /// Command strings in the same "&lt;nnn(arg)&gt;" framing as the constants above. Several
        /// numbers repeat with arguments 0, 1 and 2. The array is readonly, but its elements can
        /// still be replaced by callers.
        /// </summary>
        public readonly string[] READ_CONFIG_COMMANDS = {
            "<100()>",
            "<102()>",
            "<103()>",
            "<104()>",
            "<105()>",
            "<106()>",
            "<107()>",
            "<108()>",
            "<109()>",
            "<110()>",
            "<111()>",
            "<112()>",
            "<113(0)>",
            "<114(0)>",
            "<115(0)>",
            "<116(0)>",
            "<117(0)>",
            "<118(0)>",
            "<119(0)>",
            "<120(0)>",
            "<121(0)>",
            "<122(0)>",
            "<123(0)>",
            "<113(1)>",
            "<114(1)>",
            "<115(1)>",
            "<116(1)>",
            "<117(1)>",
            "<118(1)>",
            "<119(1)>",
            "<123(1)>",
            "<113(2)>",
            "<114(2)>",
            "<115(2)>",
            "<116(2)>",
            "<117(2)>",
            "<118(2)>",
            "<119(2)>",
            "<123(2)>",
            "<124()>",
            "<125()>",
            "<126()>",
            "<127()>",
            "<128()>",
            "<129()>",
            "<130(0)>",
            "<131(0)>",
            "<132(0)>",
            "<133(0)>",
            "<130(1)>",
            "<131(1)>",
            "<132(1)>",
            "<133(1)>",
            "<134()>",
            "<135()>",
            "<136()>",
            "<137()>",
            "<138()>",
            "<139()>"
        };
    };
}
