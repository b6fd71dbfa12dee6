/*
 * Writes the same kinds of values as ByteWriter, but as indented ASCII text with named fields,
 * sent byte by byte through an abstract LoWriteByte. Each field is one line: the indent, the
 * quoted name, a colon, a space, the value and CRLF. Structures and arrays open a brace or bracket
 * line and deepen the indent until the matching Ascend call. Depth is the only nesting state, so
 * every Descend must be paired with its Ascend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dallatix
{
    public abstract class TextByteWriter
    {
        /// <summary>
        /// The current indentation, four spaces for each open structure or array, placed before
        /// names and brackets.
        /// </summary>
        string Depth;

        protected abstract void LoWriteByte(int Byte);

        public TextByteWriter()
        {
            Depth = "";
        }

        /// <summary>
        /// With the name "Cfg" at depth 0, this writes "Cfg": on one line and { on the next, both
        /// at the same indent.
        /// </summary>
        public void DescendStructure(string Name)
        {
            if (Name != "")
            {
                LoWriteName(Name);
                LoWriteString("\r\n");
            }
            LoWriteString(Depth + "{\r\n");
            Depth += "    ";
        }

        public void AscendStructure()
        {
            // The indent is trimmed only when four spaces remain, so an unmatched Ascend does not
            // fail; its closing line is printed with no indent.
            if (Depth.Length >= 4)
                Depth = Depth.Substring(0, Depth.Length - 4);
            LoWriteString(Depth + "}\r\n");
        }

        public void DescendArray()
        {
            LoWriteString(Depth + "[\r\n");
            Depth += "    ";
        }

        public void AscendArray()
        {
            if (Depth.Length >= 4)
                Depth = Depth.Substring(0, Depth.Length - 4);
            LoWriteString(Depth + "]\r\n");
        }

        protected void LoWriteBytes(byte[] Bytes)
        {
            foreach (byte lByte in Bytes)
            {
                LoWriteByte(lByte);
            }
        }

        protected void LoWriteString(string String)
        {
            LoWriteBytes(Encoding.ASCII.GetBytes(String));
        }

        protected void LoWriteName(string Name)
        {
            if ((Name == null) || (Name == ""))
                throw new ApplicationException("Missing name");
            LoWriteString(Depth + "\"" + Name + "\":");
        }

        protected void LoWriteValue(string Value)
        {
            if (Value == null)
                throw new ApplicationException("Missing value");
            // The leading space separates the value from the colon that LoWriteName wrote, so a
            // name must always be written before its value.
            LoWriteString(" " + Value + "\r\n");
        }

        protected void LoWriteStringValue(string Value)
        {
            if (Value == null)
                throw new ApplicationException("Missing value");
            // Backslashes are doubled first; escaping quotes first would turn a quote into \\"
            // instead of \".
            Value = Value.Replace("\\", "\\\\");
            Value = Value.Replace("\"", "\\\"");
            LoWriteValue("\"" + Value + "\"");
        }

        public void WriteByte(int Byte, string Name)
        {
            LoWriteName(Name);
            LoWriteValue(String.Format("{0}", Byte));
        }

        public void WriteBool(bool Bool, string Name)
        {
            LoWriteName(Name);
            // String.Format renders a bool as True or False.
            LoWriteValue(String.Format("{0}", Bool));
        }

        public void WriteShort(int Short, string Name)
        {
            LoWriteName(Name);
            LoWriteValue(String.Format("{0}", Short));
        }

        public void WriteUShort(uint UShort, string Name)
        {
            LoWriteName(Name);
            LoWriteValue(String.Format("{0}", UShort));
        }

        public void WriteInt(int Int, string Name)
        {
            LoWriteName(Name);
            LoWriteValue(String.Format("{0}", Int));
        }

        public void WriteUInt(uint UInt, string Name)
        {
            LoWriteName(Name);
            LoWriteValue(String.Format("{0}", UInt));
        }

        public void WriteBytes(byte[] Bytes, string Name)
        {
            LoWriteName(Name);
            LoWriteString("\r\n");
            string Base64 = Convert.ToBase64String(Bytes);
            int StringPos = 0;
            while (StringPos < Base64.Length)
            {
                // The Base64 text is written in chunks of at most 2048 characters, each on its own
                // line one level deeper. For example, 5000 characters give lines of 2048, 2048 and
                // 904, and an empty array writes only the name line.
                int l = Math.Min(Base64.Length - StringPos, 2048);
                LoWriteString(Depth + "    " + Base64.Substring(StringPos, l) + "\r\n");
                StringPos += l;
            }
        }

        public void WriteBytes(List<byte> Bytes, string Name)
        {
            WriteBytes(Bytes.ToArray(), Name);
        }

        public void WriteBytes(byte[] Bytes, int Offset, int Count, string Name)
        {
            WriteBytes(Tools.CopyBytesFrom(Bytes, Offset, Count), Name);
        }

        public void WriteNullableString(string String, string Name)
        {
            LoWriteName(Name);
            if (String == null)
            {
                LoWriteValue("null");
                return;
            }
            LoWriteStringValue(String);
        }

        public void WriteString(string String, string Name)
        {
            // WriteNullableString prints the bare word null, but here a null string is an error.
            if (String == null)
                throw new ApplicationException("Unexpected null string");
            WriteNullableString(String, Name);
        }
    }
}
