using System ;
using Microsoft.Azure.Documents;
using Microsoft.Azure.Documents.Client;
using Microsoft.Azure.Documents.Linq;
using Newtonsoft.Json;


namespace Records
{
    /// <summary>
    /// Every subclass is stored as its own document in one collection, so RecordType is the only
    /// field that tells the kinds apart when entries are read back as JSON.
    /// </summary>
    public class Record // base record type for all Record types
    {
        [JsonProperty(PropertyName = "RecordType")]
        public string RecordType { get; set; }      // type of record (Archive, Rename etc)

        /// <summary>
        /// VolumeId is the collection's partition key path (/VolumeId), so all entries of one tape
        /// share a partition and block-order queries stay within it.
        /// </summary>
        [JsonProperty(PropertyName = "VolumeId")]
        public string VolumeId { get; set; }        // volume identifier (tape barcode)

        /// <summary>
        /// Readers resume with BlockNumber &gt; last value, so numbers within a volume should rise;
        /// a repeated number sorts in no defined order against its twin.
        /// </summary>
        [JsonProperty(PropertyName = "BlockNumber")]
        public ulong BlockNumber { get; set; }      // block number in the volume
    }


    public class Archive : Record
    {
        [JsonProperty(PropertyName = "FileName")]
        public string FileName { get; set; }                            // File name with full path
        [JsonProperty(PropertyName = "FileSize")]
        public UInt64 FileSize { get; set; }                            // File size
        [JsonProperty(PropertyName = "FragmentSize")]
        public UInt64 FragmentSize { get; set; }                        // Fragment size
        [JsonProperty(PropertyName = "FragmentFileSize")]
        public UInt64 FragmentFileSize { get; set; }                    // Fragment file size
        /// <summary>
        /// Only set when the caller passes a time other than the FILETIME-zero value, so an unset
        /// time serialises as DateTime's default.
        /// </summary>
        [JsonProperty(PropertyName = "CreationTime")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.IsoDateTimeConverter))]
        public DateTime CreationTime { get; set; }                      // Creation date and time
        [JsonProperty(PropertyName = "ModificationTime")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.IsoDateTimeConverter))]
        public DateTime ModificationTime { get; set; }                  // Modification date and time
        [JsonProperty(PropertyName = "Fragment")]
        public uint Fragment { get; set; }                              // Fragment number
        [JsonProperty(PropertyName = "Generation")]
        public uint Generation { get; set; }                            // Internal generation number
        [JsonProperty(PropertyName = "Version")]
        public uint Version { get; set; }                               // Internal version number
    }


    public class Rename : Record
    {
        [JsonProperty(PropertyName = "KernelInterface")]
        public uint KernelInterface { get; set; }                       // Define the application interface

        [JsonProperty(PropertyName = "OldName")]
        public string OldName { get; set; }                             // Old name with full path

        [JsonProperty(PropertyName = "NewName")]
        public string NewName { get; set; }                             // New name with full path

        [JsonProperty(PropertyName = "OldGeneration")]
        public uint OldGeneration { get; set; }                         // Old internal generation number

        [JsonProperty(PropertyName = "OldVersion")]
        public uint OldVersion { get; set; }                            // Old internal version number

        [JsonProperty(PropertyName = "NewGeneration")]
        public uint NewGeneration { get; set; }                         // New internal generation number

        [JsonProperty(PropertyName = "NewVersion")]
        public uint NewVersion { get; set; }                            // New internal version number
    }


    public class Delete : Record
    {
        [JsonProperty(PropertyName = "KernelInterface")]
        public uint KernelInterface { get; set; }                       // Define the application interface

        [JsonProperty(PropertyName = "FileName")]
        public string FileName { get; set; }                            // File name with full path

        [JsonProperty(PropertyName = "Generation")]
        public uint Generation { get; set; }                            // Internal generation number

        [JsonProperty(PropertyName = "Version")]
        public uint Version { get; set; }                               // Internal version number
    }


    public class SecurityDescriptor : Record
    {
        [JsonProperty(PropertyName = "KernelInterface")]
        public uint KernelInterface { get; set; }                       // Define the application interface

        [JsonProperty(PropertyName = "ObjectName")]
        public string ObjectName { get; set; }                          // Object name with full path

        /// <summary>
        /// The C# name differs from the JSON name, so queries must use DirectoryFlag.
        /// </summary>
        [JsonProperty(PropertyName = "DirectoryFlag")]
        public bool fDirectory { get; set; }                            // Directory flag

        [JsonProperty(PropertyName = "Generation")]
        public uint Generation { get; set; }                            // Internal generation number

        [JsonProperty(PropertyName = "Version")]
        public uint Version { get; set; }                               // Internal version number

        [JsonProperty(PropertyName = "SecurityInformation")]
        public uint Information { get; set; }                           // SECURITY_INFORMATION flags

        [JsonProperty(PropertyName = "SecurityDescriptor")]
        public string Descriptor { get; set; }                          // SECURITY_DESCRIPTOR
    }


    public class Sync : Record
    {
        /// <summary>
        /// JSON name is FileSystemFlag, not fFileSystem; match this in any query.
        /// </summary>
        [JsonProperty(PropertyName = "FileSystemFlag")]
        public bool fFileSystem { get; set; }                           // TRUE if sync called internally by the file system layer
        /// <summary>
        /// JSON name is NoCatalogueFlag, not fHasNoCatalogue; match this in any query.
        /// </summary>
        [JsonProperty(PropertyName = "NoCatalogueFlag")]
        public bool fHasNoCatalogue { get; set; }                       // TRUE if volume catalogue does not exist
        [JsonProperty(PropertyName = "Bytes")]
        public ulong Bytes { get; set; }                                // Sync buffer byte size
        [JsonProperty(PropertyName = "Generation")]
        public uint Generation { get; set; }                            // Internal generation number
    }


    public class CreateDirectory : Record
    {
        [JsonProperty(PropertyName = "KernelInterface")]
        public uint KernelInterface { get; set; }                       // Define the application interface

        [JsonProperty(PropertyName = "DirectoryName")]
        public string DirectoryName { get; set; }                       // Directory name with full path

        [JsonProperty(PropertyName = "CreationTime")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.IsoDateTimeConverter))]
        public DateTime CreationTime { get; set; }                      // Creation date and time
    }


    public class RenameDirectory : Record
    {
        [JsonProperty(PropertyName = "KernelInterface")]
        public uint KernelInterface { get; set; }                       // Define the application interface

        [JsonProperty(PropertyName = "OldName")]
        public string OldName { get; set; }                             // Old name with full path

        [JsonProperty(PropertyName = "NewName")]
        public string NewName { get; set; }                             // New name with full path
    }


    public class DeleteDirectory : Record
    {
        [JsonProperty(PropertyName = "KernelInterface")]
        public uint KernelInterface { get; set; }                       // Define the application interface

        [JsonProperty(PropertyName = "DirectoryName")]
        public string DirectoryName { get; set; }                       // Directory name with full path
    }


    /// <summary>
    /// One such document per volume is looked up and replaced in place; its BlockNumber is what the
    /// highest-block lookup returns, not the largest number across all entries.
    /// </summary>
    public class VolumeCatalogue : Record
    {
        /// <summary>
        /// Stored under "Deleted"; the update path sets that same property name on the fetched
        /// document, so both must stay in step.
        /// </summary>
        [JsonProperty(PropertyName = "Deleted")]
        public bool fDeleted { get; set; }                              // Tape status: false=current,true=old
    }
}
