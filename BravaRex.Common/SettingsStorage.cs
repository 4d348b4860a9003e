/*
 * Keeps settings across runs, along with helpers that this and other saved data rely on.
 * FileBasedSettingsStorage implements ISavedSettings over a name=value text file. It reads the
 * whole file on every call and rewrites it on every change, all under one lock. Before each write
 * it has SecurityCheck delete the file if it is a link, so the write creates a fresh file.
 * XmlSerializableDictionary and SerializableSPDSlot give XmlSerializer shapes it can handle for
 * dictionaries and memory module descriptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Microsoft.Win32.SafeHandles;

namespace BravaRex.Common
{
    /// <summary>
    /// Named string settings that outlive the process.
    /// </summary>
    public interface ISavedSettings
    {
        bool GetSetting(string name, out string value);
        void UpdateSetting(string name, string value);
        void DeleteSetting(string name);
    }

    /// <summary>
    /// Settings kept in a text file, one "name=value" line each. A setting missing from the file
    /// reads as its default; an update rewrites the file.
    /// </summary>
    public class FileBasedSettingsStorage : ISavedSettings
    {
        /// <summary>
        /// One lock per instance. It orders the read-modify-write calls of this object only, not
        /// those of other instances or processes using the same path.
        /// </summary>
        private readonly object sync = new object();
        private readonly string path;
        private readonly Dictionary<string, string> defaults;

        public FileBasedSettingsStorage(string path, Dictionary<string, string> defaults)
        {
            this.path = path;
            // The defaults are copied, so later changes to the caller's dictionary do not show
            // here. A null argument means no defaults.
            this.defaults = new Dictionary<string, string>(defaults ?? new Dictionary<string, string>());
        }

        public bool GetSetting(string name, out string value)
        {
            lock (sync)
            {
                // The file value wins over the default. When neither source has the name, the
                // method returns false and value is null.
                return Read().TryGetValue(name, out value) || defaults.TryGetValue(name, out value);
            }
        }

        public void UpdateSetting(string name, string value)
        {
            lock (sync)
            {
                Dictionary<string, string> settings = Read();
                // The indexer adds or replaces, so updating a name that is not yet in the file
                // adds a line for it.
                settings[name] = value;
                Write(settings);
            }
        }

        /// <summary>
        /// Removes the setting from the file; it then reads as its default again.
        /// </summary>
        public void DeleteSetting(string name)
        {
            lock (sync)
            {
                Dictionary<string, string> settings = Read();
                // The file is rewritten only when the name was actually present.
                if (settings.Remove(name))
                {
                    Write(settings);
                }
            }
        }

        private void Write(Dictionary<string, string> settings)
        {
            // Removing a link first means WriteAllLines creates a new regular file instead of
            // writing through the link.
            new SecurityCheck().RemoveFileIfSymOrHardLink(path);
            // Lines are written in the dictionary's enumeration order, and nothing in the names or
            // values is escaped.
            File.WriteAllLines(path, settings.Select(s => s.Key + "=" + s.Value));
        }

        private Dictionary<string, string> Read()
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    // The split is at the first '=' only, so "a=b=c" gives the name "a" and the
                    // value "b=c". Lines with no '=', or with '=' as their first character
                    // (separator 0), are skipped. A later line repeating a name replaces the
                    // earlier value.
                    int separator = line.IndexOf('=');
                    if (separator > 0)
                    {
                        settings[line.Substring(0, separator)] = line.Substring(separator + 1);
                    }
                }
            }

            return settings;
        }
    }

    /// <summary>
    /// Guards files the service writes with its rights: a file that is a symbolic link, or on
    /// Windows a hard link to another name, is removed so that the service never writes through
    /// it to a file someone else chose.
    /// </summary>
    public class SecurityCheck
    {
        /// <summary>
        /// True when the process runs with administrator rights; on other systems, as root.
        /// </summary>
        public bool HasAdministrativeRights
        {
            get
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    // Off Windows the answer rests only on the user name being "root".
                    return Environment.UserName == "root";
                }

                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }

        /// <summary>
        /// True when the folder is a symbolic link or junction.
        /// </summary>
        public bool IsDirectorySymlink(string path)
        {
            DirectoryInfo folder = new DirectoryInfo(path);
            // A missing folder gives false, not an exception.
            return folder.Exists && (folder.Attributes & FileAttributes.ReparsePoint) != 0;
        }

        public void RemoveFileIfSymOrHardLink(string path)
        {
            FileInfo file = new FileInfo(path);
            // Either test alone is enough: the reparse-point attribute covers symbolic links, and
            // a link count above one covers hard links. A missing file is left alone.
            if (file.Exists && ((file.Attributes & FileAttributes.ReparsePoint) != 0 || LinkCount(path) > 1))
            {
                Log.LogWarning("Removing {0}: it is a link", path);
                file.Delete();
            }
        }

        /// <summary>
        /// Off Windows the count is always 1, so only the reparse-point test applies there. The
        /// ReadWrite and Delete sharing lets the file be opened even while others hold it open. If
        /// GetFileInformationByHandle fails, the count is taken as 1.
        /// </summary>
        private static uint LinkCount(string path)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return 1;
            }

            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                return GetFileInformationByHandle(stream.SafeFileHandle, out FileInformation information) ? information.NumberOfLinks : 1;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FileInformation
        {
            public uint FileAttributes;
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);
    }

    /// <summary>
    /// A dictionary that XmlSerializer can write and read, as item elements with key and value
    /// children.
    /// </summary>
    public class XmlSerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public XmlSerializableDictionary()
        {
        }

        public XmlSerializableDictionary(IDictionary<TKey, TValue> items) : base(items)
        {
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// IsEmptyElement must be read before ReadStartElement moves past the wrapper; an empty
        /// wrapper has no end tag, so the method returns early. Each item has the shape
        /// item/key/value, and the key and value are read by their own serializers. For example:
        /// &lt;item&gt;&lt;key&gt;&lt;string&gt;a&lt;/string&gt;&lt;/key&gt;&lt;value&gt;&lt;int&gt;1&lt;/int&gt;&lt;/value&gt;&lt;/item&gt;.
        /// A repeated key overwrites the earlier value.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keys = new XmlSerializer(typeof(TKey));
            XmlSerializer values = new XmlSerializer(typeof(TValue));
            bool empty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (empty)
            {
                return;
            }

            reader.MoveToContent();
            while (reader.NodeType == XmlNodeType.Element)
            {
                reader.ReadStartElement("item");
                reader.ReadStartElement("key");
                TKey key = (TKey)keys.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("value");
                TValue value = (TValue)values.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();
                this[key] = value;
                reader.MoveToContent();
            }

            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes only the items. The wrapper element around them is written by the serializer that
        /// calls WriteXml, and it is the element ReadXml consumes with its first ReadStartElement
        /// and last ReadEndElement.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keys = new XmlSerializer(typeof(TKey));
            XmlSerializer values = new XmlSerializer(typeof(TValue));
            foreach (KeyValuePair<TKey, TValue> item in this)
            {
                writer.WriteStartElement("item");
                writer.WriteStartElement("key");
                keys.Serialize(writer, item.Key);
                writer.WriteEndElement();
                writer.WriteStartElement("value");
                values.Serialize(writer, item.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }

    /// <summary>
    /// A memory module's SPD description as plain properties, for XML serialization.
    /// </summary>
    public class SerializableSPDSlot
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create the object when
        /// reading.
        /// </summary>
        public SerializableSPDSlot()
        {
        }

        public SerializableSPDSlot(ISPDSlot slot)
        {
            Index = slot.Index;
            // The version is stored as "Major.Minor", so version 1.1 becomes "1.1". A null version
            // becomes an empty string.
            SpdVersion = slot.SpdVersion == null ? string.Empty : slot.SpdVersion.Major + "." + slot.SpdVersion.Minor;
            DRAMTypeName = slot.DRAMTypeName;
            DRAMType = slot.DRAMType;
            SizeGb = slot.SizeGb;
            ModuleManufacturer = slot.ModuleManufacturer;
            WeekManufactured = slot.WeekManufactured;
            YearManufactured = slot.YearManufactured;
            SerialNumber = slot.SerialNumber;
            PartNumber = slot.PartNumber;
            DRAMManufacturer = slot.DRAMManufacturer;
            DRAMStepping = slot.DRAMStepping;
        }

        public byte Index { get; set; }
        public string SpdVersion { get; set; }
        public string DRAMTypeName { get; set; }
        public DRAMType DRAMType { get; set; }
        public double SizeGb { get; set; }
        public string ModuleManufacturer { get; set; }
        public int WeekManufactured { get; set; }
        public int YearManufactured { get; set; }
        public string SerialNumber { get; set; }
        public string PartNumber { get; set; }
        public string DRAMManufacturer { get; set; }
        public string DRAMStepping { get; set; }
    }
}
