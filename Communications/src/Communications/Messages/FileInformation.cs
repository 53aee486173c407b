/*
 * Gives typed access to a file's metadata, which is stored as one string array indexed by
 * FileInfoIndex. Every typed property is marked JsonIgnore and reads or writes its own slot of
 * Fields, so only the array goes into JSON and the typed values survive a round trip through it.
 * Name and RemotePath are also JsonIgnore but keep their own storage, so they are not sent.
 */
using System;
using Newtonsoft.Json;

namespace Communications.Messages
{
    public class FileInformation
    {
        [JsonIgnore]
        public DateTime CreateDateTime
        {
            // Parsing with the invariant format means a date written by the setter reads back on
            // any machine locale; the setter's default format keeps only whole seconds.
            get { return DateTime.Parse(Fields[(int)FileInfoIndex.CREATED_DATE], System.Globalization.DateTimeFormatInfo.InvariantInfo); }
            set { Fields[(int)FileInfoIndex.CREATED_DATE] = value.ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo); }
        }

        [JsonIgnore]
        public DateTime ModifiedDateTime
        {
            get { return DateTime.Parse(Fields[(int)FileInfoIndex.MODIFIED_DATE], System.Globalization.DateTimeFormatInfo.InvariantInfo); }
            set { Fields[(int)FileInfoIndex.MODIFIED_DATE] = value.ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo); }
        }

        [JsonIgnore]
        public bool IsArchive
        {
            // Only the exact string "1" reads as true; "0", "true", null or any other text read as
            // false.
            get { return Fields[(int)FileInfoIndex.IS_ARCHIVE] == "1"; }
            set { Fields[(int)FileInfoIndex.IS_ARCHIVE] = value ? "1" : "0"; }
        }

        [JsonIgnore]
        public bool IsHidden
        {
            get { return Fields[(int)FileInfoIndex.IS_HIDDEN] == "1"; }
            set { Fields[(int)FileInfoIndex.IS_HIDDEN] = value ? "1" : "0"; }
        }

        [JsonIgnore]
        public bool IsReadonly
        {
            get { return Fields[(int)FileInfoIndex.IS_READONLY] == "1"; }
            set { Fields[(int)FileInfoIndex.IS_READONLY] = value ? "1" : "0"; }
        }

        [JsonIgnore]
        public Int64 Length
        {
            // The slot must hold digits; a null or empty slot makes Int64.Parse throw.
            get { return Int64.Parse(Fields[(int)FileInfoIndex.LENGTH]); }
            set { Fields[(int)FileInfoIndex.LENGTH] = value.ToString(); }
        }

        [JsonIgnore]
        public string FullName
        {
            get { return Fields[(int)FileInfoIndex.FULL_NAME]; }
            set { Fields[(int)FileInfoIndex.FULL_NAME] = value; }
        }

        [JsonIgnore]
        public string Name { get; set; }
        [JsonIgnore]
        public string RemotePath { get; set; }
        /// <summary>
        /// Sized to FileInfoIndex.MAX so every index below MAX is in range; if JSON supplies a
        /// shorter array, accessors for the missing indexes throw.
        /// </summary>
        public string[] Fields { get; set; } = new string[(int)FileInfoIndex.MAX];
    }
}
