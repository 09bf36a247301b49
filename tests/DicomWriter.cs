/*
 * Builds DICOM Part 10 files byte by byte for tests: a 128-byte zero preamble, the DICM marker, a
 * transfer syntax element and then the caller's elements. El holds one element, either as text or
 * as a list of items, each item a list of El; Str and Seq build the two kinds. Encode writes each
 * element as tag, VR, length and value, recursing into sequence items, and Tag writes group then
 * element as little-endian words.
 */
using System.IO;
using System.Text;

namespace PACSTools.Tests
{
    /// <summary>Writes small DICOM Part 10 files for the tests, explicit VR little endian.</summary>
    public static class DicomWriter
    {
        public sealed class El
        {
            public ushort Group, Element;
            public string VR, Text;
            public El[][] Items;
        }

        public static El Str(ushort group, ushort element, string vr, string text) => new El { Group = group, Element = element, VR = vr, Text = text };

        public static El Seq(ushort group, ushort element, params El[][] items) => new El { Group = group, Element = element, VR = "SQ", Items = items };

        public static void Write(string path, params El[] elements)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write(new byte[128]);
            w.Write(Encoding.ASCII.GetBytes("DICM"));
            // 1.2.840.10008.1.2.1 is the Explicit VR Little Endian transfer syntax, matching how
            // Encode writes every element.
            Encode(w, Str(0x0002, 0x0010, "UI", "1.2.840.10008.1.2.1"));
            foreach (El e in elements) Encode(w, e);
            File.WriteAllBytes(path, body.ToArray());
        }

        static void Encode(BinaryWriter w, El e)
        {
            byte[] value;
            if (e.Items == null)
            {
                // DICOM values need even length, so UI pads with a NUL and other VRs with a space:
                // 1.2.3 becomes 1.2.3 plus a NUL, six bytes.
                string text = e.Text.Length % 2 == 0 ? e.Text : e.Text + (e.VR == "UI" ? "\0" : " ");
                value = Encoding.ASCII.GetBytes(text);
            }
            else
            {
                var items = new MemoryStream();
                var iw = new BinaryWriter(items);
                foreach (El[] item in e.Items)
                {
                    var content = new MemoryStream();
                    foreach (El child in item) Encode(new BinaryWriter(content), child);
                    // Each item gets the FFFE,E000 item tag and an explicit length, so no
                    // delimitation items are written.
                    Tag(iw, 0xFFFE, 0xE000);
                    iw.Write((uint)content.Length);
                    iw.Write(content.ToArray());
                }
                value = items.ToArray();
            }
            Tag(w, e.Group, e.Element);
            w.Write(Encoding.ASCII.GetBytes(e.VR));
            // SQ takes two reserved bytes and a 4-byte length; every other VR takes the 2-byte
            // length form.
            if (e.VR == "SQ") { w.Write((ushort)0); w.Write((uint)value.Length); }
            else w.Write((ushort)value.Length);
            w.Write(value);
        }

        static void Tag(BinaryWriter w, ushort group, ushort element)
        {
            w.Write(group);
            w.Write(element);
        }
    }
}
