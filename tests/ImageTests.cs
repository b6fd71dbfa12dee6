/*
 * Checks the Segment and Image classes directly: sparse storage of bytes in a Segment, loading
 * Intel HEX records into it, and saving and reloading an Image file with and without its fileinfo
 * segment. Files are written to Helpers.TempDir().
 */
using System;
using System.IO;
using System.Linq;
using Dallatix;
using Xunit;

namespace Dallatix.Tests
{
    public class ImageTests
    {
        [Fact]
        public void SegmentJoinsAdjacentWordsAndRefusesAddressesOutside()
        {
            Segment s = new Segment("code", 0x100, 0x1FF, 8);
            // Two 4-byte writes with a gap between them stay separate blocks, 0x110..0x113 and
            // 0x120..0x123.
            s.SetBytes(0x110, Helpers.Bytes(0, 4));
            s.SetBytes(0x120, Helpers.Bytes(0x10, 4));
            Assert.Equal(2, s.Blocks.Count);

            // The 12 bytes at 0x114..0x11F fill the gap exactly, so both blocks merge into
            // 0x110..0x123. The single byte at 0x10F then extends that block downward, giving 21
            // bytes from 0x10F.
            s.SetBytes(0x114, Helpers.Bytes(4, 12));
            s.SetValue(0x10F, 0xEE);

            Block b = Assert.Single(s.Blocks);
            Assert.Equal(0x10Fu, b.StartAddress);
            Assert.Equal(new byte[] { 0xEE }.Concat(Helpers.Bytes(0, 20)), s.GetBytes(0x10F, 21));
            // GetBytesOpt returns only what the block holds from the address on, which is two
            // bytes at 0x122, and null when the address itself has no data. GetValue throws
            // instead, as does any write outside 0x100..0x1FF.
            Assert.Equal(Helpers.Bytes(0x12, 2), s.GetBytesOpt(0x122, 16));
            Assert.Null(s.GetBytesOpt(0x124, 16));
            Assert.Throws<MemoryException>(() => s.GetValue(0x124));
            Assert.Throws<MemoryException>(() => s.SetValue(0x200, 1));
        }

        [Fact]
        public void IntelHexSegmentAddressesAndSkippedStartRecords()
        {
            string FileName = Path.Combine(Helpers.TempDir(), "app.hex");
            File.WriteAllLines(FileName, new[]
            {
                Helpers.HexRecord(0, 2, new byte[] { 0x10, 0x00 }),
                Helpers.HexRecord(0x0010, 0, Helpers.Bytes(1, 3)),
                Helpers.HexRecord(0, 3, new byte[] { 0, 0, 0x12, 0x34 }),
                Helpers.HexRecord(0, 1, new byte[0]),
                Helpers.HexRecord(0x0020, 0, Helpers.Bytes(9, 3))
            });
            Segment s = new Segment("code", 0x10000, 0x1FFFF, 8);

            // The type 2 record sets the base to 0x1000 * 16 = 0x10000, so the data at 0x0010
            // lands at 0x10010. The type 3 start record is skipped, and the data after the type 1
            // end record is not loaded.
            s.LoadIntelHex(FileName, ByteOrder.LITTLEENDIAN);

            Block b = Assert.Single(s.Blocks);
            Assert.Equal(0x10010u, b.StartAddress);
            Assert.Equal(new uint[] { 1, 2, 3 }, b.Data);
        }

        [Fact]
        public void ImageFileChecksumIsCheckedWhenPresent()
        {
            string FileName = Path.Combine(Helpers.TempDir(), "image.bix");
            Image Img = new Image();
            Img.Segments.Add(new Segment("appinfo", 0, 0xFFF, 8));
            Img.Segments[0].SetString(256, "Door");
            Img.Save(FileName, BinWriter.BinFileVersion3);
            byte[] Bytes = File.ReadAllBytes(FileName);

            Img.Load(FileName);
            Assert.NotNull(Img.FileInfo);
            Assert.Equal("Door", Img.Segments["appinfo"].GetString(256));

            // The fileinfo segment is the last 37 bytes of a version 3 file.
            File.WriteAllBytes(FileName, Bytes.Take(Bytes.Length - 37).ToArray());
            // With the fileinfo segment cut off, the file still loads and FileInfo is null.
            Img.Load(FileName);
            Assert.Null(Img.FileInfo);
            Assert.Equal("Door", Img.Segments["appinfo"].GetString(256));

            // Bytes still holds the whole file. Flipping one bit three bytes before the fileinfo
            // segment makes Load fail on the checksum.
            Bytes[Bytes.Length - 40] ^= 1;
            File.WriteAllBytes(FileName, Bytes);
            Assert.Contains("Checksum error", Assert.Throws<ApplicationException>(() => Img.Load(FileName)).Message);
        }
    }
}
