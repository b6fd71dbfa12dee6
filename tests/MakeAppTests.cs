/*
 * Runs the makeapp tool through Helpers.Run, which returns its exit code and output, then reloads
 * the written .bix file as an Image to check its segments. Inputs are Intel HEX code, firmware
 * images from Helpers.WriteFirmware and earlier makeapp output. Success is exit code 0. Every
 * reported error gives exit code 1, and where checked, leaves no output file behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Dallatix;
using Xunit;

namespace Dallatix.Tests
{
    public class MakeAppTests
    {
        private const string KeyHex = "00112233445566778899AABBCCDDEEFF";

        private static Image Load(string FileName)
        {
            Image Img = new Image();
            Img.Load(FileName);
            return Img;
        }

        [Fact]
        public void HexFileBecomesAnAppImageWithItsCRC()
        {
            string Dir = Helpers.TempDir();
            Helpers.WriteHex(Path.Combine(Dir, "app.hex"), Helpers.GappedCode);

            (int Rc, string Output) = Helpers.Run("makeapp", Dir, "-v4", "-tTWN4", "-nDoor", "-b0102", "-happ.hex", "-oapp.bix");

            // Output is passed as the message so a failing run shows the tool's text.
            Assert.True(Rc == 0, Output);
            Image Img = Load(Path.Combine(Dir, "app.bix"));
            Assert.Equal(new[] { "appinfo", "appcode" }, Img.Segments.Select(s => s.Name));
            Segment Info = Img.Segments["appinfo"];
            // Values 0 to 2 of appinfo are read with 0xFF for any that are absent. The -b0102
            // option shows up as the two bytes at 32, and -nDoor as the string at 256.
            Assert.Equal(new uint[] { 1, 1, 0 }, Info.GetValuesDefault(0, 3, 0xFF));
            Assert.Equal(128u, Info.GetValue(16));
            Assert.Equal(new byte[] { 1, 2 }, Info.GetBytesOpt(32, 16));
            Assert.Equal("Door", Info.GetString(256));
            // The code is kept in whole 8-byte groups, padded with 0xFF; the CRC-32 of everything
            // after the CRC field up to the end of the app area lies at code start + 4.
            byte[] Area = Helpers.AppArea(Helpers.GappedCode);
            Helpers.SetCRC(Area);
            Segment Code = Img.Segments["appcode"];
            // GappedCode has a hole, so appcode holds two blocks, at code start and at code start
            // + 0x100. The first 80 bytes and one 8-byte group of the second block are compared
            // against the area with its CRC set.
            Assert.Equal(new uint[] { Helpers.CodeStart, Helpers.CodeStart + 0x100 }, Code.Blocks.Select(b => b.StartAddress));
            Assert.Equal(Area.Take(80), Code.GetBytes(Helpers.CodeStart, 80));
            Assert.Equal(Area.Skip(0x100).Take(8), Code.GetBytes(Helpers.CodeStart + 0x100, 8));
        }

        [Fact]
        public void HexLineWithWrongChecksumIsReportedWithItsNumber()
        {
            string Dir = Helpers.TempDir();
            Helpers.WriteHex(Path.Combine(Dir, "app.hex"), Helpers.GappedCode);
            string[] Lines = File.ReadAllLines(Path.Combine(Dir, "app.hex"));
            Lines[2] = Lines[2].Substring(0, Lines[2].Length - 2) + "00";
            File.WriteAllLines(Path.Combine(Dir, "app.hex"), Lines);

            (int Rc, string Output) = Helpers.Run("makeapp", Dir, "-tTWN4", "-nDoor", "-happ.hex", "-oapp.bix");

            Assert.Equal(1, Rc);
            Assert.Contains("Error: Checksum error in line 3", Output);
            Assert.False(File.Exists(Path.Combine(Dir, "app.bix")));
        }

        [Fact]
        public void CustomKeyEncryptsAppAndFirmwareOnce()
        {
            string Dir = Helpers.TempDir();
            byte[] Key = Convert.FromHexString(KeyHex);
            byte[] FirmwareCode = Helpers.Bytes(0x40, 24);
            Helpers.WriteFirmware(Path.Combine(Dir, "fw.bix"), FirmwareCode, Helpers.Bytes(0x70, 8));
            Helpers.WriteHex(Path.Combine(Dir, "app.hex"), Helpers.GappedCode);

            (int Rc, string Output) = Helpers.Run("makeapp", Dir, "-tTWN4", "-nDoor", "-ifw.bix", "-happ.hex", "-dK1", "-k" + KeyHex, "-oenc.bix");

            Assert.True(Rc == 0, Output);
            Image Img = Load(Path.Combine(Dir, "enc.bix"));
            Assert.Equal(new[] { "flashinfo", "code", "appinfo", "appcode" }, Img.Segments.Select(s => s.Name));
            // The key ID is the first 4 bytes of the key's SHA-256. GetBytesOpt at 0x310 returns
            // just those 4 although 16 are asked for.
            byte[] KeyID = SHA256.HashData(Key).Take(4).ToArray();
            foreach (Segment Info in new[] { Img.Segments[0], Img.Segments[2] })
            {
                Assert.Equal("K1", Info.GetString(0x300));
                Assert.Equal(KeyID, Info.GetBytesOpt(0x310, 16));
                // Both info segments get the value 0xC0 at 16, where the plain app of the first
                // test has 128.
                Assert.Equal(0xC0u, Info.GetValue(16));
            }
            // Firmware: version 3 becomes 11, its own IV stays, and the custom CBC runs from a zero
            // IV. App: version 1 becomes 9, with a random IV stored at 0x200.
            Assert.Equal(11u, Img.Segments[0].GetValue(0));
            Assert.Equal(Helpers.Bytes(0x70, 8), Img.Segments[0].GetBytes(0x200, 8));
            Assert.Equal(FirmwareCode, Helpers.DecryptCBC(Key, new byte[8], Helpers.SegmentBytes(Img.Segments[1])));
            Assert.Equal(9u, Img.Segments[2].GetValue(0));
            Segment Code = Img.Segments[3];
            // The app's two code blocks are decrypted as one 88-byte stream, using the IV stored
            // in appinfo at 0x200.
            byte[] Plain = Helpers.DecryptCBC(Key, Img.Segments[2].GetBytes(0x200, 8), Code.GetBytes(Helpers.CodeStart, 80).Concat(Code.GetBytes(Helpers.CodeStart + 0x100, 8)).ToArray());
            // The first 8 bytes, which include the CRC field at code start + 4, are skipped
            // because AppArea is taken here without SetCRC. After byte 80, the second block holds
            // A0 A1 A2 and then 0xFF padding.
            Assert.Equal(Helpers.AppArea(Helpers.GappedCode).Skip(8).Take(72), Plain.Skip(8).Take(72));
            Assert.Equal(new byte[] { 0xA0, 0xA1, 0xA2, 0xFF }, Plain.Skip(80).Take(4));

            (Rc, Output) = Helpers.Run("makeapp", Dir, "-tTWN4", "-nDoor", "-ienc.bix", "-happ.hex", "-dK1", "-k" + KeyHex, "-oagain.bix");

            // The encrypted output, fed back in as firmware with a key, is refused.
            Assert.Equal(1, Rc);
            Assert.Contains("Error: Firmware is already custom encrypted", Output);
        }

        [Fact]
        public void FirmwareImagesAndAppFileAreCombinedInOrder()
        {
            string Dir = Helpers.TempDir();
            Helpers.WriteFirmware(Path.Combine(Dir, "fw1.bix"), Helpers.Bytes(0x10, 16), Helpers.Bytes(0, 8));
            Helpers.WriteFirmware(Path.Combine(Dir, "fw2.bix"), Helpers.Bytes(0x50, 32), Helpers.Bytes(8, 8));
            Helpers.WriteHex(Path.Combine(Dir, "app.hex"), Helpers.GappedCode);
            Assert.Equal(0, Helpers.Run("makeapp", Dir, "-tTWN4", "-nDoor", "-happ.hex", "-oapp.bix").Item1);

            (int Rc, string Output) = Helpers.Run("makeapp", Dir, "-v4", "-tTWN4", "-ifw1.bix", "-ifw2.bix", "-aapp.bix", "-oall.bix");

            Assert.True(Rc == 0, Output);
            Image All = Load(Path.Combine(Dir, "all.bix"));
            // Each -i image adds its flashinfo and code segments in command-line order, then the
            // -a image adds its appinfo and appcode. All code bytes are unchanged.
            Assert.Equal(new[] { "flashinfo", "code", "flashinfo", "code", "appinfo", "appcode" }, All.Segments.Select(s => s.Name));
            Assert.Equal(Helpers.Bytes(0x10, 16), Helpers.SegmentBytes(All.Segments[1]));
            Assert.Equal(Helpers.Bytes(0x50, 32), Helpers.SegmentBytes(All.Segments[3]));
            Assert.Equal(Helpers.SegmentBytes(Load(Path.Combine(Dir, "app.bix")).Segments["appcode"]), Helpers.SegmentBytes(All.Segments[5]));

            (Rc, Output) = Helpers.Run("makeapp", Dir, "-tTWN4", "-iapp.bix", "-aapp.bix", "-onone.bix");

            // An app image passed with -i is refused as firmware.
            Assert.Equal(1, Rc);
            Assert.Contains("Error: Missing information in given firmware image", Output);
        }

        /// <summary>
        /// With no options, makeapp prints its banner and still exits with 1. Every other row
        /// breaks one rule: an unknown or repeated option, format 5, a non-hex key digit, an odd
        /// count of hex digits, a five-character key name, no -t, no hex file, or a key without -d.
        /// </summary>
        [Theory]
        [InlineData("makeapp V1.09 (c)2025 Dallatix GmbH")]
        [InlineData("Error: Unknown option 'x'", "x")]
        [InlineData("Error: Option used twice '-nB'", "-nA", "-nB")]
        [InlineData("Error: Invalid output file format '5'", "-v5")]
        [InlineData("Error: The key must be 32 hex characters", "-tTWN4", "-k00112233445566778899AABBCCDDEEFG")]
        [InlineData("Error: Illegal hex bytes", "-tTWN4", "-b123")]
        [InlineData("Error: The key name must be 1-4 digits or upper case characters", "-dABCDE")]
        [InlineData("Error: The specified product type is not supported", "-happ.hex", "-oapp.bix")]
        [InlineData("Error: Please specify either t4a or hex file", "-tTWN4", "-oapp.bix")]
        [InlineData("Error: Custom key cannot be specified w/o custom key name", "-tTWN4", "-nDoor", "-happ.hex", "-oapp.bix", "-k" + KeyHex)]
        public void OptionErrorsAreReportedWithExitCode1(string Message, params string[] Args)
        {
            string Dir = Helpers.TempDir();
            // The hex file exists for every row, so rows that name app.hex can fail only on their
            // options.
            Helpers.WriteHex(Path.Combine(Dir, "app.hex"), Helpers.GappedCode);

            (int Rc, string Output) = Helpers.Run("makeapp", Dir, Args);

            Assert.Equal(1, Rc);
            Assert.Contains(Message, Output);
        }
    }
}
