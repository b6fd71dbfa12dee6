/*
 * Runs the library against a Device process over a serial port: RS232Programmer for the
 * bootloader, and SimpleProtocol calls once the firmware runs. The bootloader tests keep one
 * order: StartBootloader, then a programmer on the reader's port attached through TWN4.Connect,
 * then programming, and Close at the end. Device.Flash reads flash contents back for checking, and
 * the using blocks dispose each Device. Images come from makeapp through MakeImage.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dallatix;
using Xunit;

namespace Dallatix.Tests
{
    /// <summary>
    /// The library's work with a reader, over RS232 to the TWN4 stand-in.
    /// </summary>
    public class ReaderTests
    {
        private const string KeyHex = "00112233445566778899AABBCCDDEEFF";

        /// <summary>
        /// An image of makeapp: the app alone, or with a firmware image and custom encryption.
        /// </summary>
        private static string MakeImage(params string[] Options)
        {
            // fw.bix is always written but is used only when Options holds -ifw.bix. The extra
            // options follow the fixed ones.
            string Dir = Helpers.TempDir();
            Helpers.WriteHex(Path.Combine(Dir, "app.hex"), Helpers.ShortCode);
            Helpers.WriteFirmware(Path.Combine(Dir, "fw.bix"), Helpers.Bytes(0x40, 24), Helpers.Bytes(0x70, 8));
            (int Rc, string Output) = Helpers.Run("makeapp", Dir, new[] { "-tTWN4", "-nDoor", "-happ.hex", "-oimage.bix" }.Concat(Options).ToArray());
            Assert.True(Rc == 0, Output);
            return Path.Combine(Dir, "image.bix");
        }

        private static RS232Programmer ConnectBootloader(TWN4 Reader)
        {
            // StartBootloader must come before the programmer's connection is made on
            // Reader.PortName.
            Reader.StartBootloader();
            RS232Programmer Prog = new RS232Programmer(new RS232Connection(Reader.PortName));
            Reader.Connect(Prog);
            return Prog;
        }

        private static SimpleProtocol OpenSimpleProtocol(Device Dev, SimpleProtocol.TProtocol Protocol, bool UseCRC)
        {
            SimpleProtocol Prot = new SimpleProtocol(new RS232Connection(Dev.Port), Protocol, UseCRC);
            // The connection is opened here and left open, so each caller closes it.
            Prot.Connection.Open();
            return Prot;
        }

        [Fact]
        public void ProgramsFirmwareAndAppThroughTheBootloader()
        {
            string FileName = MakeImage("-ifw.bix");
            using (Device Dev = new Device())
            {
                TWN4 Reader = new TWN4(Dev.Port);
                TextLog Log = new TextLog();
                Reader.Log.AddLogger(Log);
                RS232Programmer Prog = ConnectBootloader(Reader);
                Programmer.ReadVersionResult BootVersion = Prog.ReadVersion();
                // ShowDeviceInfo writes the bootloader and firmware lines checked below into
                // Reader.Log, which passes them to the TextLog.
                Reader.ShowDeviceInfo(BootVersion, "Firmware", Prog.ReadFirmwareInfo(), "1.25");
                Reader.ProgramFirmware(Prog, new TWN4.FlashImage(FileName), BootVersion);
                Reader.ResetFileSystem(Prog);
                Prog.StartFirmware();
                Prog.Close();

                Assert.Contains("Bootloader: V1.25 (TWN4 Core) -> Verified and OK\nFirmware: TWN4 Core, V4.50, CDC\nChecksum of image: OK", Log.Text.ToString());
                byte[] AppCode = Helpers.SegmentBytes(new TWN4.FlashImage(FileName).Apps[0].Code);
                // Sector 0 is not erased, sectors 1 to 3 are the file system, 4 the app, 5 the
                // firmware.
                Assert.Equal(new byte[0x4000], Dev.Flash(0x08000000, 0x4000));
                // Sectors 0 to 3 are 0x4000 bytes each, so the file system runs from 0x08004000
                // for 0xC000 bytes up to the app at 0x08010000. The app sector is 0x10000 long and
                // the firmware sector 0x20000, each holding its code followed by 0xFF.
                Assert.All(Dev.Flash(0x08004000, 0xC000), b => Assert.Equal(0xFF, b));
                Assert.Equal(AppCode.Concat(Enumerable.Repeat((byte)0xFF, 0x10000 - 40)), Dev.Flash(0x08010000, 0x10000));
                Assert.Equal(Helpers.Bytes(0x40, 24).Concat(Enumerable.Repeat((byte)0xFF, 0x20000 - 24)), Dev.Flash(0x08020000, 0x20000));
                // Flash past the firmware sector stays zero.
                Assert.Equal(new byte[0x20000], Dev.Flash(0x08040000, 0x20000));

                // After StartFirmware, the Device answers SimpleProtocol on the same port.
                SimpleProtocol Prot = OpenSimpleProtocol(Dev, SimpleProtocol.TProtocol.ASCII, false);
                Assert.Equal("TWN4 stand-in 4.50", Prot.GetVersionString());
                Prot.Connection.Close();
            }
        }

        [Fact]
        public void AsksTheVersionOverRS232()
        {
            using (Device Dev = new Device())
                Assert.Equal("TWN4 stand-in 4.50", new TWN4(Dev.Port).AskVersion());
        }

        [Theory]
        [InlineData(0, null)]
        [InlineData(1, "App is not compatible!")]
        [InlineData(2, "Inconsistent custom key on TWN4")]
        public void CustomEncryptedAppNeedsTheReadersKeyID(int KeyIDChange, string Error)
        {
            string FileName = MakeImage("-dK1", "-k" + KeyHex);
            // Case 1 flips the lowest bit of the last key ID byte, so the reader's key ID no
            // longer matches the image's. In case 2 the changed ID goes unused.
            byte[] KeyID = SHA256.HashData(Convert.FromHexString(KeyHex)).Take(4).ToArray();
            KeyID[3] ^= (byte)KeyIDChange;
            // Three TLV entries, key, key ID and key name, form the info block handed hex-encoded
            // to the Device with -i.
            byte[] Info = TWN4.InfoFlash.BuildTLV(TWN4.InfoFlash.Types.CUSTOM_KEY, Convert.FromHexString(KeyHex))
                .Concat(TWN4.InfoFlash.BuildTLV(TWN4.InfoFlash.Types.CUSTOM_KEYID, KeyID))
                .Concat(TWN4.InfoFlash.BuildTLV(TWN4.InfoFlash.Types.CUSTOM_KEYNAME, Encoding.ASCII.GetBytes("K1"))).ToArray();
            // Case 2: an encrypted reader whose info block holds no key.
            using (Device Dev = (KeyIDChange == 2) ? new Device("-tC0") : new Device("-tC0", "-i" + Convert.ToHexString(Info)))
            {
                TWN4 Reader = new TWN4(Dev.Port);
                RS232Programmer Prog = ConnectBootloader(Reader);
                TWN4.FlashImage Img = new TWN4.FlashImage(FileName);
                if (Error != null)
                {
                    // Each failure comes as an ApplicationException from ProgramFirmware, and the
                    // programmer is still closed.
                    Assert.Equal(Error, Assert.Throws<ApplicationException>(() => Reader.ProgramFirmware(Prog, Img, Prog.ReadVersion())).Message);
                    Prog.Close();
                    return;
                }
                Reader.ProgramFirmware(Prog, Img, Prog.ReadVersion());
                TextLog Log = new TextLog();
                Logger Decoded = new Logger();
                Decoded.AddLogger(Log);
                // The info block is read from 0 and decoded into the TextLog through a Logger.
                new TWN4.InfoFlash(Prog.ReadInfoBlock(0, 0x100)).DecodeInfo(Decoded);
                Prog.Close();

                // The app is written exactly as stored in the image, still encrypted.
                Assert.Equal(Helpers.SegmentBytes(Img.Apps[0].Code), Dev.Flash(0x08010000, 40));
                // The dump starts with the key's TLV: a type byte, length 0x10 for the 16 key
                // bytes, then the key.
                Assert.Contains("0000: C4 10 00 11 22 33", Log.Text.ToString());
                Assert.Contains("   Custom key ID: " + Tools.ConvBytesToHexStringWithSpace(KeyID) + "\n Custom key name: K1\n", Log.Text.ToString());
            }
        }

        [Fact]
        public void ReadsTheInfoBlockFromItsAddress()
        {
            using (Device Dev = new Device("-i" + Convert.ToHexString(Helpers.Bytes(0, 32))))
            {
                RS232Programmer Prog = ConnectBootloader(new TWN4(Dev.Port));
                // The address is an offset into the info block, so 8 bytes from 0x10 of the bytes
                // 00..1F are 10..17.
                Assert.Equal(Helpers.Bytes(0x10, 8), Prog.ReadInfoBlock(0x10, 8));
                Prog.Close();
            }
        }

        [Fact]
        public void EmptyCodeBlockIsAnInvalidImage()
        {
            TWN4.FlashImage Img = new TWN4.FlashImage(MakeImage());
            // Emptying the first app code block in memory is enough for ProgramFirmware to refuse
            // the image.
            Img.Apps[0].Code.Blocks[0].Data.Clear();
            using (Device Dev = new Device())
            {
                TWN4 Reader = new TWN4(Dev.Port);
                RS232Programmer Prog = ConnectBootloader(Reader);
                Assert.Equal("Invalid image", Assert.Throws<ApplicationException>(() => Reader.ProgramFirmware(Prog, Img, Prog.ReadVersion())).Message);
                Prog.Close();
            }
        }

        [Fact]
        public void SimpleProtocolCallsInASCII()
        {
            // The -g option gives the tag the Device reports, which the search below expects with
            // 37 bits and ID 01..05.
            using (Device Dev = new Device("-g40,37,0102030405"))
            {
                SimpleProtocol Prot = OpenSimpleProtocol(Dev, SimpleProtocol.TProtocol.ASCII, false);
                Assert.Equal("TWN4 stand-in 4.50", Prot.GetVersionString());
                Assert.Equal(Convert.FromHexString("54574E34050F04123456789A"), Prot.GetDeviceUID());
                Assert.Equal(Helpers.Bytes(1, 5), Prot.CopyBytes(Helpers.Bytes(1, 5)));
                Assert.Equal(new byte[] { 0xAB, 0xAB, 0xAB }, Prot.FillBytes(0xAB, 3));
                Prot.LEDInit(SimpleProtocol.REDLED | SimpleProtocol.GREENLED);
                Prot.LEDOn(SimpleProtocol.GREENLED);
                Prot.Beep(100, SimpleProtocol.BEEP_FREQUENCY_HIGH, 100, 100);
                // SetTagTypes takes an LF mask and an HF mask. With only EM4102 enabled the tag is
                // found, and with only MIFARE enabled SearchTag returns null.
                Prot.SetTagTypes(SimpleProtocol.TagMask(SimpleProtocol.LFTAG_EM4102), 0);
                SimpleProtocol.SearchTagResult Tag = Prot.SearchTag();
                Assert.Equal(SimpleProtocol.LFTAG_EM4102, Tag.TagType);
                Assert.Equal(37, Tag.ID.BitCount);
                Assert.Equal(Helpers.Bytes(1, 5), Tag.ID);
                Prot.SetTagTypes(0, SimpleProtocol.TagMask(SimpleProtocol.HFTAG_MIFARE));
                Assert.Null(Prot.SearchTag());
                Prot.SetRFOff();

                // A function the Device does not know comes back as an ApplicationException naming
                // UNKNOWN_FUNCTION.
                Assert.Equal("Execution failed (UNKNOWN_FUNCTION)", Assert.Throws<ApplicationException>(() => Prot.GetUSBType()).Message);
                // A second SimpleProtocol on the same connection expects a CRC that the Device,
                // started without -c, does not send.
                SimpleProtocol WithCRC = new SimpleProtocol(Prot.Connection, SimpleProtocol.TProtocol.ASCII, true);
                Assert.Equal("Received wrong CRC", Assert.Throws<ApplicationException>(() => WithCRC.GetVersionString()).Message);
                Prot.Connection.Close();
            }
        }

        [Fact]
        public void SimpleProtocolCallsInBinaryWithCRC()
        {
            // The -b and -c options run the Device in binary mode with CRC, matching the protocol
            // settings below.
            using (Device Dev = new Device("-b", "-c"))
            {
                SimpleProtocol Prot = OpenSimpleProtocol(Dev, SimpleProtocol.TProtocol.BINARY, true);
                Assert.Equal("TWN4 stand-in 4.50", Prot.GetVersionString());
                Assert.Equal(Helpers.Bytes(0, 300), Prot.CopyBytes(Helpers.Bytes(0, 300)));
                // Without -g, the search finds no tag.
                Assert.Null(Prot.SearchTag());
                Assert.Equal("Execution failed (UNKNOWN_FUNCTION)", Assert.Throws<ApplicationException>(() => Prot.GetVersionInfo()).Message);
                Prot.Connection.Close();
            }
        }

        [Fact]
        public void SerialChannelOverSimpleProtocol()
        {
            using (Device Dev = new Device())
            {
                SerialConnectionOverSimpleProtocol Channel = new SerialConnectionOverSimpleProtocol(OpenSimpleProtocol(Dev, SimpleProtocol.TProtocol.ASCII, false), SimpleProtocol.CHANNEL_COM1);
                // Bytes written to COM1 come back from the Device, so the six characters can be
                // read again.
                Channel.WriteBytes(Encoding.ASCII.GetBytes("Hello"));
                Channel.WriteChar('!');
                Assert.True(Channel.TestByte());
                Assert.Equal("Hello!", Encoding.ASCII.GetString(Channel.ReadBytes(6)));
                Assert.False(Channel.TestByte());
                // With nothing left to read, ReadByte throws once ReadTimeout passes.
                Channel.ReadTimeout = 200;
                Assert.Equal("Timeout occured", Assert.Throws<ApplicationException>(() => Channel.ReadByte()).Message);
                Channel.Close();
            }
        }

        [Fact]
        public void LFSequenceIsSentAsItsCommandBytes()
        {
            Sequence Seq = new Sequence(125000, 255);
            Seq.Tune();
            Seq.TXBegin();
            Seq.TXTimeOn(1000);
            Seq.TXTimeOff(20000);
            Seq.TXSamples(new BitArray(new byte[] { 0xA5, 0x0F }, 12));
            Seq.RXBegin();
            Seq.RXSamples(0, 1, 20);
            Seq.End();
            byte[] Expected = { 1, 0x48, 0xE8, 0x01, 0x00, 0xFF, 2, 4, 125, 0, 3, 0xC4, 0x09, 7, 12, 0, 0xA5, 0x0F, 8, 10, 0, 1, 20, 0, 0 };
            Assert.Equal(Expected, Seq);
            using (Device Dev = new Device())
            {
                SimpleProtocol Prot = OpenSimpleProtocol(Dev, SimpleProtocol.TProtocol.ASCII, false);
                int[] Samples = Prot.LFSequencer(Seq, 30);
                Prot.Connection.Close();

                // The Device returns the sequence's own bytes as samples, repeated. Expected has
                // 25 entries, so sample 25 is Expected[0] = 1 again.
                Assert.Equal(Enumerable.Range(0, 30).Select(i => (int)Expected[i % Expected.Length]), Samples);
            }
        }
    }
}
