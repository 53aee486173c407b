using System;
using Newtonsoft.Json;

namespace Communications.Messages
{
    /// <summary>
    /// Only Fields is serialized. The typed properties are views over fixed slots 0 to 6, so slot
    /// order is the wire format.
    /// </summary>
    public class FileInformation
    {
        [JsonIgnore]
        public DateTime CreateDateTime
        {
            // Invariant culture on both sides lets each end parse what the other wrote; an unset
            // slot throws.
            get { return DateTime.Parse(Fields[0], System.Globalization.DateTimeFormatInfo.InvariantInfo); }
            set { Fields[0] = value.ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo); }
        }

        [JsonIgnore]
        public DateTime ModifiedDateTime
        {
            get { return DateTime.Parse(Fields[1], System.Globalization.DateTimeFormatInfo.InvariantInfo); }
            set { Fields[1] = value.ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo); }
        }

        [JsonIgnore]
        public bool IsArchive
        {
            // Flags are stored as "1" or "0"; any other text, including null, reads as false.
            get { return Fields[2] == "1"; }
            set { Fields[2] = (value) ? ("1") : ("0"); }
        }

        [JsonIgnore]
        public bool IsHidden
        {
            get { return Fields[3] == "1"; }
            set { Fields[3] = (value) ? ("1") : ("0"); }
        }

        [JsonIgnore]
        public bool IsReadonly
        {
            get { return Fields[4] == "1"; }
            set { Fields[4] = (value) ? ("1") : ("0"); }
        }

        [JsonIgnore]
        public Int64 Length
        {
            get { return Int64.Parse(Fields[5]); }
            set { Fields[5] = value.ToString(); }
        }

        [JsonIgnore]
        public string FullName
        {
            get { return Fields[6]; }
            set { Fields[6] = value; }
        }

        [JsonIgnore]
        public string Name { get; set; }
        [JsonIgnore]
        public string RemotePath { get; set; }
        public string[] Fields { get; set; } = new string[7];
    }
}
