using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Valnorio.Patcher.Models
{
    /// <summary>
    /// The manifest JSON: a version number and the list of files.
    /// </summary>
    [DataContract]
    public sealed class Manifest
    {
        [DataMember(Name = "version")]
        public Int32 Version { get; set; }

        [DataMember(Name = "files")]
        public List<ManifestFile> Files { get; set; }
    }

    /// <summary>
    /// One entry: a '/'-separated path relative to the install root, the size in bytes, and the MD5
    /// text, which is compared ignoring case.
    /// </summary>
    [DataContract]
    public sealed class ManifestFile
    {
        [DataMember(Name = "path")]
        public String Path { get; set; }

        [DataMember(Name = "size")]
        public Int64 Size { get; set; }

        [DataMember(Name = "md5")]
        public String Md5 { get; set; }
    }
}
