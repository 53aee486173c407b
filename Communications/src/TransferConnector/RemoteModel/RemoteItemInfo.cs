/*
 * Describes a remote file tree as JSON objects. A directory carries nested lists of its subfolders
 * and files, and a file can carry a FileInformation record as "attrs". The subclasses override
 * IsFile and IsFolder with fixed values, so an entry's kind follows its class and not the JSON
 * flags. DefaultValueHandling.Ignore leaves false flags and null icon or attrs out of the output.
 */
using System;
using System.Collections.Generic;
using Communications.Messages;
using Newtonsoft.Json;

namespace TransferConnector.RemoteModel
{
    public abstract class RemoteItemInfo
    {
        /// <summary>
        /// A false flag is left out when writing, and a missing key reads back as false.
        /// </summary>
        [JsonProperty("sysFolder", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsSystemFolder { get; set; }
        [JsonProperty("fullName")]
        public string FullName { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("isFile", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public virtual bool IsFile { get; set; }
        [JsonProperty("isFolder", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public virtual bool IsFolder { get; set; }
        [JsonProperty("level")]
        public int Level { get; set; }
        [JsonProperty("length")]
        public long Length { get; set; }
    }

    public class RemoteDirectoryInfo : RemoteItemInfo
    {
        /// <summary>
        /// This override always returns true, whatever "isFolder" the JSON holds, and a true value
        /// is never left out when writing.
        /// </summary>
        [JsonProperty("isFolder", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public override bool IsFolder => true;

        /// <summary>
        /// Always false, so Ignore keeps "isFile" out of a directory's JSON.
        /// </summary>
        [JsonProperty("isFile", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public override bool IsFile => false;

        [JsonProperty("isDesktop", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsDesktop { get; set; }

        [JsonProperty("isMyComp", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsMyComp { get; set; }

        [JsonProperty("isDisk", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsDisk { get; set; }

        /// <summary>
        /// A directory stores its time under "time", while RemoteFileInfo uses "accessTime"; each
        /// key must match what the other side sends.
        /// </summary>
        [JsonProperty("time")]
        public DateTime AccessTime { get; set; }

        [JsonProperty("icon", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Icon { get; set; }

        /// <summary>
        /// Starts empty, so a directory read from JSON with no "subFolders" key still has an empty
        /// list.
        /// </summary>
        [JsonProperty("subFolders")]
        public List<RemoteDirectoryInfo> SubFolders { get; set; } = new List<RemoteDirectoryInfo>();

        [JsonProperty("subFiles")]
        public List<RemoteFileInfo> SubFiles { get; set; } = new List<RemoteFileInfo>();
    }

    public class RemoteFileInfo : RemoteItemInfo
    {
        [JsonProperty("ext")]
        public string Extension { get; set; }

        [JsonProperty("isFolder", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public override bool IsFolder => false;

        [JsonProperty("isFile", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public override bool IsFile => true;

        [JsonProperty("accessTime")]
        public DateTime AccessTime { get; set; }

        /// <summary>
        /// Left out when null, so a file entry without metadata sends no "attrs".
        /// </summary>
        [JsonProperty("attrs", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public  FileInformation Attributes { get; set; }
    }
}
