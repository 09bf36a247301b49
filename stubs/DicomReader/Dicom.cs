// Stand-in for the DICOM library fo-dicom 4 (namespace Dicom), which NuGet here does not serve:
// a small reader of DICOM Part 10 files (preamble, "DICM", the meta group, then explicit or
// implicit VR little endian, with sequences of defined and of undefined length), holding only
// the members the tools call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dicom
{
    public sealed class DicomTag
    {
        public readonly ushort Group, Element;

        public DicomTag(ushort group, ushort element)
        {
            Group = group;
            Element = element;
        }

        internal uint Key => (uint)Group << 16 | Element;

        public static readonly DicomTag StudyInstanceUID = new DicomTag(0x0020, 0x000D);
        public static readonly DicomTag SOPClassUID = new DicomTag(0x0008, 0x0016);
        public static readonly DicomTag Modality = new DicomTag(0x0008, 0x0060);
    }

    public sealed class DicomDataset
    {
        /// <summary>Each element's value bytes, or for a sequence its items.</summary>
        internal readonly Dictionary<uint, object> Elements = new Dictionary<uint, object>();

        internal string GetText(ushort group, ushort element)
        {
            // Decodes the text as Latin-1 whatever the dataset's Specific Character Set says,
            // unlike fo-dicom, which decodes by that character set.
            return Elements.TryGetValue((uint)group << 16 | element, out object value) && value is byte[] bytes
                ? Encoding.Latin1.GetString(bytes).TrimEnd(' ', '\0') : null;
        }

        internal DicomDataset GetFirstItem(ushort group, ushort element)
        {
            return Elements.TryGetValue((uint)group << 16 | element, out object value) && value is List<DicomDataset> items && items.Count > 0 ? items[0] : null;
        }

        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue)
        {
            string text = GetText(tag.Group, tag.Element);
            if (string.IsNullOrEmpty(text)) return defaultValue;
            return (T)Convert.ChangeType(text.Split('\\')[0], typeof(T));
        }
    }

    public sealed class DicomFile
    {
        public DicomDataset Dataset { get; private set; }

        public static DicomFile Open(string fileName)
        {
            using (var reader = new BinaryReader(File.OpenRead(fileName)))
            {
                reader.BaseStream.Position = 128;
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DICM")
                    throw new InvalidDataException("Not a DICOM Part 10 file: " + fileName);
                var meta = new DicomDataset();
                while (reader.BaseStream.Position < reader.BaseStream.Length && PeekGroup(reader) == 0x0002)
                    ReadElement(reader, meta, true);
                // Any transfer syntax other than implicit VR little endian is read as explicit VR
                // little endian. Explicit big endian and deflated files are therefore not decoded
                // correctly, unlike in fo-dicom, which supports both.
                bool explicitVR = meta.GetText(0x0002, 0x0010) != "1.2.840.10008.1.2";
                var dataset = new DicomDataset();
                ReadDataset(reader, dataset, explicitVR, reader.BaseStream.Length);
                return new DicomFile { Dataset = dataset };
            }
        }

        static ushort PeekGroup(BinaryReader reader)
        {
            ushort group = reader.ReadUInt16();
            reader.BaseStream.Position -= 2;
            return group;
        }

        static readonly string[] LongVRs = { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV" };
        const uint Undefined = 0xFFFFFFFF;
        const uint Item = 0xFFFEE000, ItemEnd = 0xFFFEE00D, SequenceEnd = 0xFFFEE0DD;

        /// <summary>Reads elements until the end offset or an item delimitation element.</summary>
        static void ReadDataset(BinaryReader reader, DicomDataset dataset, bool explicitVR, long end)
        {
            while (reader.BaseStream.Position < end)
                if (!ReadElement(reader, dataset, explicitVR))
                    return;
        }

        static bool ReadElement(BinaryReader reader, DicomDataset dataset, bool explicitVR)
        {
            uint tag = (uint)reader.ReadUInt16() << 16 | reader.ReadUInt16();
            if (tag == ItemEnd || tag == SequenceEnd)
            {
                reader.ReadUInt32();
                return false;
            }
            string vr = null;
            uint length;
            if (explicitVR)
            {
                vr = Encoding.ASCII.GetString(reader.ReadBytes(2));
                if (Array.IndexOf(LongVRs, vr) >= 0)
                {
                    reader.ReadUInt16();
                    length = reader.ReadUInt32();
                }
                else length = reader.ReadUInt16();
            }
            else length = reader.ReadUInt32();

            bool sequence = vr == "SQ" || (vr == null && (length == Undefined || (length >= 8 && PeekTag(reader) == Item)));
            // A non-sequence element of undefined length, which is encapsulated pixel data, makes
            // Open throw, whereas fo-dicom reads it.
            if (!sequence && length == Undefined)
                throw new InvalidDataException("Encapsulated pixel data is not supported.");
            if (!sequence)
            {
                byte[] value = reader.ReadBytes((int)length);
                if (value.Length < length) throw new EndOfStreamException();
                dataset.Elements[tag] = value;
                return true;
            }
            var items = new List<DicomDataset>();
            long end = length == Undefined ? long.MaxValue : reader.BaseStream.Position + length;
            while (reader.BaseStream.Position < end)
            {
                uint itemTag = (uint)reader.ReadUInt16() << 16 | reader.ReadUInt16();
                uint itemLength = reader.ReadUInt32();
                if (itemTag == SequenceEnd) break;
                if (itemTag != Item) throw new InvalidDataException("Sequence item expected.");
                var item = new DicomDataset();
                ReadDataset(reader, item, explicitVR, itemLength == Undefined ? long.MaxValue : reader.BaseStream.Position + itemLength);
                items.Add(item);
            }
            dataset.Elements[tag] = items;
            return true;
        }

        static uint PeekTag(BinaryReader reader)
        {
            uint tag = (uint)reader.ReadUInt16() << 16 | reader.ReadUInt16();
            reader.BaseStream.Position -= 4;
            return tag;
        }
    }
}
