using System;
using System.Collections.Generic;
using System.IO;

namespace Dallatix
{
    /// <summary>
    /// The segments of an image in file order; a name may occur more than once.
    /// </summary>
    public class Segments : List<Segment>
    {
        public int FindIndex(string Name)
        {
            return FindIndex(s => s.Name == Name);
        }

        public List<int> FindIndexes(string Name)
        {
            List<int> Indexes = new List<int>();
            for (int i = 0; i < Count; i++)
                if (this[i].Name == Name)
                    Indexes.Add(i);
            return Indexes;
        }

        public Segment this[string Name]
        {
            get
            {
                int Index = FindIndex(Name);
                if (Index < 0)
                    throw new MemoryException("Segment " + Name + " not found");
                return this[Index];
            }
        }
    }

    /// <summary>
    /// A BIX image file. From version 0x300 on the file is: 32-bit version, 32-bit segment count,
    /// the segments, then a "fileinfo" segment holding the 32-bit sum of all bytes before it. A
    /// segment is its zero-terminated name, start and end address, bits per word, block count and
    /// the blocks.
    /// </summary>
    public class Image
    {
        public Segments Segments;
        public Segment FileInfo;

        public Image()
        {
            Segments = new Segments();
            FileInfo = null;
        }

        private static uint CheckSum(byte[] Bytes, long Count)
        {
            uint Sum = 0;
            for (long i = 0; i < Count; i++)
                Sum += Bytes[i];
            return Sum;
        }

        private static Segment LoadSegment(BinReader br)
        {
            Segment s = new Segment(br.ReadString(), br.Read32(), br.Read32(), (int)br.Read32());
            int BlockCount = (int)br.Read32();
            for (int i = 0; i < BlockCount; i++)
                s.Blocks.Add(new Block(br, (s.BitsPerWord + 7) / 8));
            return s;
        }

        private static void SaveSegment(BinWriter bw, Segment s)
        {
            bw.WriteString(s.Name);
            bw.Write32(s.StartAddress);
            bw.Write32(s.EndAddress);
            bw.Write32((uint)s.BitsPerWord);
            bw.Write32((uint)s.Blocks.Count);
            foreach (Block b in s.Blocks)
                b.Save(bw, (s.BitsPerWord + 7) / 8);
        }

        public void Load(string FileName)
        {
            byte[] Bytes = File.ReadAllBytes(FileName);
            using (BinReader br = new BinReader(new MemoryStream(Bytes)))
            {
                br.Version = (int)br.Read32();
                if ((br.Version != BinReader.BinFileVersion3) && (br.Version != BinReader.BinFileVersion4))
                    throw new ApplicationException("Unsupported version of image file " + FileName);
                Segments = new Segments();
                int SegmentCount = (int)br.Read32();
                for (int i = 0; i < SegmentCount; i++)
                    Segments.Add(LoadSegment(br));
                FileInfo = null;
                long InfoPos = br.BaseStream.Position;
                if (InfoPos == Bytes.Length)
                    return;
                FileInfo = LoadSegment(br);
                if ((FileInfo.Name != "fileinfo") || (FileInfo.GetValueDefault(0, 0) != CheckSum(Bytes, InfoPos)))
                    throw new ApplicationException("Checksum error in image file " + FileName);
            }
        }

        public void Save(string FileName, int Version)
        {
            MemoryStream Stream = new MemoryStream();
            using (BinWriter bw = new BinWriter(Stream, Version))
            {
                bw.Write32((uint)Version);
                bw.Write32((uint)Segments.Count);
                foreach (Segment s in Segments)
                    SaveSegment(bw, s);
                bw.Flush();
                FileInfo = new Segment("fileinfo", 0, 0, 32);
                FileInfo.SetValue(0, CheckSum(Stream.GetBuffer(), Stream.Length));
                SaveSegment(bw, FileInfo);
                bw.Flush();
                File.WriteAllBytes(FileName, Stream.ToArray());
            }
        }
    }
}
