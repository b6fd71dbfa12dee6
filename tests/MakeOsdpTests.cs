/*
 * Turns makeapp output into OSDP images with makeosdp and compares the whole file with a byte list
 * built field by field. A v2 image comes from a plain app, and a v0 image from custom encrypted
 * firmware and app. The error rows check the message and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Dallatix;
using Xunit;

namespace Dallatix.Tests
{
    public class MakeOsdpTests
    {

        /// <summary>
        /// BitConverter uses the machine's byte order, which is little-endian on the usual
        /// platforms, so Int(40) gives 28 00 00 00.
        /// </summary>
        private static byte[] Int(int Value)
        {
            return BitConverter.GetBytes(Value);
        }

        [Theory]
        [InlineData("-v3")]
        [InlineData("-v4")]
        public void AppImageBecomesOsdpImageVersion2(string Format)
        {
            string Dir = Helpers.TempDir();
            Helpers.WriteHex(Path.Combine(Dir, "app.hex"), Helpers.ShortCode);
            // App images in -v3 and -v4 format must give byte-identical OSDP output.
            Assert.Equal(0, Helpers.Run("makeapp", Dir, Format, "-tTWN4", "-nDoor", "-happ.hex", "-oapp.bix").Item1);

            (int Rc, string Output) = Helpers.Run("makeosdp", Dir, "-v2", "-b00050003", "-iapp.bix", "-oapp.osdp");

            Assert.True(Rc == 0, Output);
            byte[] Area = Helpers.AppArea(Helpers.ShortCode);
            Helpers.SetCRC(Area);
            byte[] Code = Area.Take(40).ToArray();
            // The version byte 2 comes first, then the four bytes of -b00050003. Int(0) and the 0
            // stand where the v0 image below puts the firmware length and the IV length. Int(40)
            // matches the 40 code bytes taken from the area, followed by 0x80, 12 zero bytes and
            // the code.
            List<byte> Expected = new List<byte> { 2, 0, 0, 5, 0, 3 };
            Expected.AddRange(Int(0));
            Expected.Add(0);
            Expected.AddRange(Int(40));
            Expected.AddRange(new byte[] { 0, 0x80 });
            Expected.AddRange(new byte[12]);
            Expected.AddRange(Code);
            Assert.Equal(Expected, File.ReadAllBytes(Path.Combine(Dir, "app.osdp")));
        }

        [Fact]
        public void EncryptedFirmwareAndAppBecomeOsdpImageVersion0()
        {
            string Dir = Helpers.TempDir();
            Helpers.WriteFirmware(Path.Combine(Dir, "fw.bix"), Helpers.Bytes(0x40, 16), Helpers.Bytes(0x70, 8));
            Helpers.WriteHex(Path.Combine(Dir, "app.hex"), Helpers.ShortCode);
            Assert.Equal(0, Helpers.Run("makeapp", Dir, "-tTWN4", "-nDoor", "-ifw.bix", "-happ.hex", "-dK1", "-k00112233445566778899AABBCCDDEEFF", "-oenc.bix").Item1);

            (int Rc, string Output) = Helpers.Run("makeosdp", Dir, "-v0", "-b00050003", "-ienc.bix", "-oenc.osdp");

            Assert.True(Rc == 0, Output);
            // With -v0, the -b bytes are not written, and only an info line reports this.
            Assert.Contains("Info: There is no meta info needed here", Output);
            TWN4.FlashImage Img = new TWN4.FlashImage(Path.Combine(Dir, "enc.bix"));
            // After the version 0 come the firmware length 16 and its 8-byte IV, then the app
            // length 40 and the app IV read back from enc.bix. Then come 0xC0, the key ID, 8 zero
            // bytes and both code segments as stored.
            List<byte> Expected = new List<byte> { 0 };
            Expected.AddRange(Int(16));
            Expected.Add(8);
            Expected.AddRange(Helpers.Bytes(0x70, 8));
            Expected.AddRange(Int(40));
            Expected.Add(8);
            Expected.AddRange(Img.Apps[0].IV);
            Expected.Add(0xC0);
            Expected.AddRange(SHA256.HashData(Convert.FromHexString("00112233445566778899AABBCCDDEEFF")).Take(4));
            Expected.AddRange(new byte[8]);
            Expected.AddRange(Helpers.SegmentBytes(Img.Firmwares[0].Code));
            Expected.AddRange(Helpers.SegmentBytes(Img.Apps[0].Code));
            Assert.Equal(Expected, File.ReadAllBytes(Path.Combine(Dir, "enc.osdp")));
        }

        /// <summary>
        /// With no options, makeosdp prints its banner and exits with 1. The -b503 row has an odd
        /// digit count, and -b0005 gives only two bytes.
        /// </summary>
        [Theory]
        [InlineData("makeosdp V1.03 (c)2025 Dallatix GmbH")]
        [InlineData("Error: Specifying meta info is mandatory", "-v2", "-iapp.bix", "-oapp.osdp")]
        [InlineData("Error: Illegal hex bytes in the meta info", "-b503", "-iapp.bix", "-oapp.osdp")]
        [InlineData("Error: Four bytes are expected for the meta info", "-b0005", "-iapp.bix", "-oapp.osdp")]
        [InlineData("Error: Image does not contain an app", "-b00050003", "-ifw.bix", "-oapp.osdp")]
        [InlineData("Error: Please specify an output OSDP image", "-b00050003", "-ifw.bix")]
        public void OptionAndImageErrorsAreReportedWithExitCode1(string Message, params string[] Args)
        {
            string Dir = Helpers.TempDir();
            Helpers.WriteFirmware(Path.Combine(Dir, "fw.bix"), Helpers.Bytes(0x40, 16), Helpers.Bytes(0x70, 8));

            (int Rc, string Output) = Helpers.Run("makeosdp", Dir, Args);

            Assert.Equal(1, Rc);
            Assert.Contains(Message, Output);
            Assert.False(File.Exists(Path.Combine(Dir, "app.osdp")));
        }
    }
}
