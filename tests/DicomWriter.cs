using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PACSTools.Tests
{
    /// <summary>Writes small DICOM Part 10 files for the tests, little endian, explicit or implicit VR.</summary>
    public static class DicomWriter
    {
        public sealed class El
        {
            public ushort Group, Element;
            public string VR, Text;
            public El[][] Items;
            public bool Undefined;
        }

        public static El Str(ushort group, ushort element, string vr, string text) => new El { Group = group, Element = element, VR = vr, Text = text };

        public static El Seq(ushort group, ushort element, bool undefinedLength, params El[][] items) =>
            new El { Group = group, Element = element, VR = "SQ", Items = items, Undefined = undefinedLength };

        public static void Write(string path, bool explicitVR, params El[] elements)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write(new byte[128]);
            w.Write(Encoding.ASCII.GetBytes("DICM"));
            Encode(w, Str(0x0002, 0x0010, "UI", explicitVR ? "1.2.840.10008.1.2.1" : "1.2.840.10008.1.2"), true);
            foreach (El e in elements) Encode(w, e, explicitVR);
            File.WriteAllBytes(path, body.ToArray());
        }

        static void Encode(BinaryWriter w, El e, bool explicitVR)
        {
            byte[] value;
            if (e.Items == null)
            {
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
                    foreach (El child in item) Encode(new BinaryWriter(content), child, explicitVR);
                    Tag(iw, 0xFFFE, 0xE000);
                    iw.Write(e.Undefined ? 0xFFFFFFFF : (uint)content.Length);
                    iw.Write(content.ToArray());
                    if (e.Undefined) { Tag(iw, 0xFFFE, 0xE00D); iw.Write(0u); }
                }
                if (e.Undefined) { Tag(iw, 0xFFFE, 0xE0DD); iw.Write(0u); }
                value = items.ToArray();
            }
            Tag(w, e.Group, e.Element);
            uint length = e.Undefined ? 0xFFFFFFFF : (uint)value.Length;
            if (!explicitVR) w.Write(length);
            else
            {
                w.Write(Encoding.ASCII.GetBytes(e.VR));
                if (e.VR == "SQ" || e.VR == "UT" || e.VR == "OB") { w.Write((ushort)0); w.Write(length); }
                else w.Write((ushort)length);
            }
            w.Write(value);
        }

        static void Tag(BinaryWriter w, ushort group, ushort element)
        {
            w.Write(group);
            w.Write(element);
        }
    }
}
