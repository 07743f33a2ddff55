/*
 * Captures one ETW event record as two byte arrays: the fixed 88-byte leading part of the native
 * record and the user data payload it points to. The internal constructor copies both out of
 * native memory, the header properties decode fields at fixed offsets of the first array, and
 * GetNativeStructPointer rebuilds an unmanaged record from the arrays, which must later be
 * released with FreeNativeStructPointer. For JSON the arrays travel as uppercase hex strings, so
 * an item can be serialized and recreated through the parameterless constructor.
 */
using System.Runtime.InteropServices;
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;
using TracingHelpers;

namespace Telemetry.Tracing
{
    /// <summary>
    /// The header properties read EventRecordContents directly and throw if it is null or too
    /// short, so the record bytes must be set, by the native constructor or by deserializing "R",
    /// before they are read.
    /// </summary>
    public class TraceItem
    {
        [JsonConstructor]
        public TraceItem() { }

        /// <summary>
        /// rawData must point to a native record laid out as 88 bytes of fixed fields followed by
        /// three pointer-sized slots, the second of which holds the user data pointer.
        /// </summary>
        internal TraceItem(IntPtr rawData)
        {
            EventRecordContents = new byte[88];
            Marshal.Copy(rawData, EventRecordContents, 0, EventRecordContents.Length);
            // UserDataLength is decoded from the bytes just copied, so this check depends on the
            // first copy; with a length of 0 UserDataContents stays null and serializes as an
            // empty string.
            if (UserDataLength > 0)
            {
                UserDataContents = new byte[UserDataLength];
                Marshal.Copy(Marshal.ReadIntPtr(rawData, 88 + IntPtr.Size), UserDataContents, 0, UserDataLength);
            }
        }

        public IntPtr GetNativeStructPointer()
        {
            // Room for the fixed part plus the three pointer slots; in a 64-bit process this is 88
            // + 3 * 8 = 112 bytes.
            int size = 88 + 3 * IntPtr.Size;
            IntPtr rawData = Marshal.AllocHGlobal(size);
            // Zeroing first leaves the first and third pointer slots null, and the second one too
            // when there is no payload.
            TraceEventNativeMethods.FillMemory(rawData, (uint)size, 0);
            Marshal.Copy(EventRecordContents, 0, rawData, 88);
            if (UserDataLength > 0)
            {
                IntPtr userDataPoint = Marshal.AllocHGlobal(UserDataLength);
                TraceEventNativeMethods.FillMemory(userDataPoint, UserDataLength, 0);
                Marshal.Copy(UserDataContents, 0, userDataPoint, UserDataLength);
                // Stores the separately allocated payload pointer in the second slot, where the
                // constructor and FreeNativeStructPointer look for it.
                Marshal.WriteIntPtr(rawData, 88 + IntPtr.Size, userDataPoint);
            }

            return rawData;
        }

        /// <summary>
        /// Must receive a pointer returned by GetNativeStructPointer, once per pointer; it frees
        /// the payload block found in the second slot, if any, and then the record block itself.
        /// </summary>
        public void FreeNativeStructPointer(IntPtr rawData)
        {
            IntPtr userDataPoint = Marshal.ReadIntPtr(rawData, 88 + IntPtr.Size);
            if (userDataPoint != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(userDataPoint);
            }

            Marshal.FreeHGlobal(rawData);
        }

        /// <summary>
        /// These header properties decode fields of the record at fixed byte offsets, using
        /// BitConverter in the machine's byte order; none of them is written to JSON.
        /// </summary>
        [JsonIgnore]
        public ushort Size
        {
            get { return BitConverter.ToUInt16(EventRecordContents, 0); }
        }

        [JsonIgnore]
        public ushort HeaderType
        {
            get { return BitConverter.ToUInt16(EventRecordContents, 2); }
        }

        [JsonIgnore]
        public EventHeaderFlags Flags
        {
            get { return (EventHeaderFlags)BitConverter.ToUInt16(EventRecordContents, 4); }
        }

        [JsonIgnore]
        public EventPropertyFlags EventProperty
        {
            get { return (EventPropertyFlags)BitConverter.ToUInt16(EventRecordContents, 6); }
        }

        [JsonIgnore]
        public int ThreadId
        {
            get { return BitConverter.ToInt32(EventRecordContents, 8); }
        }

        [JsonIgnore]
        public int ProcessId
        {
            get { return BitConverter.ToInt32(EventRecordContents, 12); }
        }

        [JsonIgnore]
        public long TimeStamp
        {
            get { return BitConverter.ToInt64(EventRecordContents, 16); }
        }

        [JsonIgnore]
        public Guid ProviderGuid
        {
            get
            {
                return GuidFromByteArray(EventRecordContents, 24);
            }
        }

        [JsonIgnore]
        public ushort MessageId
        {
            get { return BitConverter.ToUInt16(EventRecordContents, 40); }
        }

        [JsonIgnore]
        public byte Version
        {
            get { return EventRecordContents[42]; }
        }

        [JsonIgnore]
        public byte Channel
        {
            get { return EventRecordContents[43]; }
        }

        [JsonIgnore]
        public byte Level
        {
            get { return EventRecordContents[44]; }
        }

        [JsonIgnore]
        public byte Opcode
        {
            get { return EventRecordContents[45]; }
        }

        [JsonIgnore]
        public ushort Task
        {
            get { return BitConverter.ToUInt16(EventRecordContents, 46); }
        }

        [JsonIgnore]
        public ulong Keyword
        {
            get { return BitConverter.ToUInt64(EventRecordContents, 48); }
        }

        [JsonIgnore]
        public int KernelTime
        {
            get { return BitConverter.ToInt32(EventRecordContents, 56); }
        }

        [JsonIgnore]
        public int UserTime
        {
            get { return BitConverter.ToInt32(EventRecordContents, 60); }
        }

        /// <summary>
        /// Reads the same eight bytes as KernelTime and UserTime together, as one 64-bit value.
        /// </summary>
        [JsonIgnore]
        public ulong ProcessorTime
        {
            get { return BitConverter.ToUInt64(EventRecordContents, 56); }
        }

        [JsonIgnore]
        public Guid ActivityId
        {
            get
            {
                return GuidFromByteArray(EventRecordContents, 64);
            }
        }

        [JsonIgnore]
        public byte ProcessorNumber
        {
            get { return EventRecordContents[80]; }
        }

        [JsonIgnore]
        public byte Alignment
        {
            get { return EventRecordContents[81]; }
        }

        /// <summary>
        /// Overlaps ProcessorNumber and Alignment, reading bytes 80 and 81 as one 16-bit number.
        /// </summary>
        [JsonIgnore]
        public ushort ProcessorIndex
        {
            get { return BitConverter.ToUInt16(EventRecordContents, 80); }
        }

        [JsonIgnore]
        public ushort LoggerId
        {
            get { return BitConverter.ToUInt16(EventRecordContents, 82); }
        }

        [JsonIgnore]
        public ushort ExtendedDataCount
        {
            get { return BitConverter.ToUInt16(EventRecordContents, 84); }
        }

        [JsonIgnore]
        public ushort UserDataLength
        {
            get { return BitConverter.ToUInt16(EventRecordContents, 86); }
        }

        /// <summary>
        /// TimeStamp is taken as a Windows file time, a count of 100-nanosecond ticks in UTC;
        /// FromFileTimeUtc throws for a negative value.
        /// </summary>
        [JsonIgnore]
        public DateTime Time
        {
            get { return DateTime.FromFileTimeUtc(TimeStamp); }
        }


        /// <summary>
        /// Serialized under the short name "R"; setting it replaces the record bytes that every
        /// header property decodes. XmlIgnore leaves XML serialization to the byte array property
        /// instead.
        /// </summary>
        [XmlIgnore, JsonProperty("R")]
        public string EventRecordString
        {
            get { return BytesToHex(EventRecordContents); }
            set { EventRecordContents = HexToBytes(value); }
        }

        [JsonIgnore]
        public byte[] EventRecordContents { get; set; }

        /// <summary>
        /// Same round trip for the payload under "U"; an empty string decodes to an empty array,
        /// not null, and GetNativeStructPointer copies UserDataLength bytes from it, so its length
        /// has to agree with that field.
        /// </summary>
        [XmlIgnore, JsonProperty("U")]
        public string UserDataString
        {
            get { return BytesToHex(UserDataContents); }
            set { UserDataContents = HexToBytes(value); }
        }

        [JsonIgnore]
        public byte[] UserDataContents { get; set; }

        /// <summary>
        /// Builds the Guid from the 16 bytes at startIndex: a 32-bit and two 16-bit numbers read in
        /// machine order, then the last eight bytes one by one, which matches how a GUID is stored
        /// in memory on a little-endian machine.
        /// </summary>
        private Guid GuidFromByteArray(byte[] array, int startIndex)
        {
            return new Guid(BitConverter.ToInt32(array, startIndex),
                BitConverter.ToInt16(array, startIndex + 4),
                BitConverter.ToInt16(array, startIndex + 6),
                array[startIndex + 8],
                array[startIndex + 9],
                array[startIndex + 10],
                array[startIndex + 11],
                array[startIndex + 12],
                array[startIndex + 13],
                array[startIndex + 14],
                array[startIndex + 15]);
        }

        /// <summary>
        /// Turns each byte into two uppercase hex digits, high half first; for example 60 gives 60
        /// / 16 = 3 and 60 % 16 = 12, so "3C". A null array gives an empty string.
        /// </summary>
        private string BytesToHex(byte[] bytes)
        {
            if (bytes == null)
            {
                return string.Empty;
            }

            // This is never going to be operating in hot spot, so no need to complicate the code and just do the simplest thing
            // that works
            char[] c = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; ++i)
            {
                c[i * 2] = GetHexChar(bytes[i] / 16);
                c[i * 2 + 1] = GetHexChar(bytes[i] % 16);
            }
            return new string(c);
        }

        private byte[] HexToBytes(string hex)
        {
            // An odd-length string gets a 0 in front, so "ABC" is read as "0ABC" and yields the
            // bytes 0x0A and 0xBC.
            if (hex.Length % 2 == 1)
            {
                hex = "0" + hex; // Assume leading 0 is deleted.
            }
            // This is never going to be operating in hot spot, so no need to complicate the code and just do the simplest thing
            // that works
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; ++i)
            {
                // High digit times 16 plus low digit, the inverse of the split in BytesToHex.
                b[i] = (byte)(GetByteForHexChar(hex[i * 2]) * 16 + GetByteForHexChar(hex[i * 2 + 1]));
            }
            return b;
        }

        /// <summary>
        /// Accepts the uppercase digits BytesToHex writes; every other character, lowercase letters
        /// included, decodes as 0 instead of failing.
        /// </summary>
        private byte GetByteForHexChar(char p)
        {
            switch (p)
            {
                case '0': return 0;
                case '1': return 1;
                case '2': return 2;
                case '3': return 3;
                case '4': return 4;
                case '5': return 5;
                case '6': return 6;
                case '7': return 7;
                case '8': return 8;
                case '9': return 9;
                case 'A': return 10;
                case 'B': return 11;
                case 'C': return 12;
                case 'D': return 13;
                case 'E': return 14;
                case 'F': return 15;
                default: return 0;
            }
        }

        /// <summary>
        /// Expects 0 to 15: values below 10 map to '0' to '9', the rest to 'A' to 'F'.
        /// </summary>
        private static char GetHexChar(int i)
        {
            if (i < 10)
            {
                return (char)('0' + i);
            }
            else
            {
                return (char)('A' + (i - 10));
            }
        }
    }
}
