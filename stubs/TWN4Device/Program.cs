// A stand-in for a TWN4 RFID reader on a serial line (bootloader and Simple Protocol), so the host
// library can be exercised without hardware. It is not the real device.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace TWN4Device
{
    class Reader
    {
        readonly byte[] Data;
        int Pos;

        public Reader(byte[] Data)
        {
            this.Data = Data;
        }

        public int Left => Data.Length - Pos;
        public byte Byte() => Bytes(1)[0];
        public int UShort() => Byte() | Byte() << 8;
        public uint UInt() => (uint)(UShort() | UShort() << 16);
        public byte[] Rest() => Bytes(Left);

        public byte[] Bytes(int Count)
        {
            if (Count > Left)
                throw new ApplicationException("Missing parameter");
            Pos += Count;
            return Data[(Pos - Count)..Pos];
        }
    }

    static class Program
    {
        const byte STX = 0x0F, ETX = 0x04, DLE = 0x05;
        const uint FlashBase = 0x08000000;
        const int FlashSize = 0x100000;
        const string VersionString = "TWN4 stand-in 4.50";
        static readonly byte[] DeviceID = { 0x54, 0x57, 0x4E, 0x34, 0x05, 0x0F, 0x04, 0x12, 0x34, 0x56, 0x78, 0x9A };

        static SerialPort Port;
        static bool Binary, UseCRC, Bootloader, InFrame, Escaped;
        static byte DeviceType = 0x80;
        static byte[] Info = new byte[256], Flash = new byte[FlashSize], IV = new byte[0], TagID;
        static string FlashFile;
        static int TagType = -1, TagBits;
        static uint LFMask = 0xFFFFFFFF, HFMask = 0xFFFFFFFF;
        static Dictionary<byte, Queue<byte>> Channels = new Dictionary<byte, Queue<byte>>();
        static List<byte> Frame = new List<byte>();

        static int Main(string[] Args)
        {
            Array.Fill(Info, (byte)0xFF);
            Array.Fill(Flash, (byte)0xFF);
            try
            {
                ParseArgs(Args);
                Port = new SerialPort(Args[0], 115200, Parity.None, 8, StopBits.One);
                Port.Open();
            }
            catch (Exception Ex)
            {
                Console.WriteLine("Error: " + Ex.Message);
                return 1;
            }
            Console.WriteLine("TWN4 stand-in on " + Args[0]);
            byte[] Buffer = new byte[4096];
            for (;;)
            {
                int Count = Port.BaseStream.Read(Buffer, 0, Buffer.Length);
                for (int i = 0; i < Count; i++)
                {
                    if (Bootloader)
                        FeedBootloader(Buffer[i]);
                    else if (Binary)
                        FeedBinary(Buffer[i]);
                    else
                        FeedASCII(Buffer[i]);
                }
            }
        }

        static void ParseArgs(string[] Args)
        {
            if (Args.Length < 1 || Args[0].StartsWith("-"))
                throw new ApplicationException("usage: TWN4Device <port> [-b] [-c] [-t<hex>] [-i<hex>] [-g<hex type>,<bit count>,<hex id>] [-f<file>]");
            for (int i = 1; i < Args.Length; i++)
            {
                string Arg = Args[i];
                string Value = Arg.Length > 2 ? Arg.Substring(2) : "";
                if (Arg == "-b")
                    Binary = true;
                else if (Arg == "-c")
                    UseCRC = true;
                else if (Arg.StartsWith("-t"))
                    DeviceType = HexByte(Value, "device type");
                else if (Arg.StartsWith("-i"))
                {
                    byte[] Bytes = Hex(Value);
                    if (Bytes == null || Bytes.Length > Info.Length)
                        throw new ApplicationException("invalid info block " + Value);
                    Bytes.CopyTo(Info, 0);
                }
                else if (Arg.StartsWith("-g"))
                {
                    string[] Parts = Value.Split(',');
                    if (Parts.Length != 3 || !byte.TryParse(Parts[1], out byte Bits) || (TagID = Hex(Parts[2])) == null)
                        throw new ApplicationException("invalid tag " + Value);
                    TagType = HexByte(Parts[0], "tag type");
                    TagBits = Bits;
                }
                else if (Arg.StartsWith("-f") && Value.Length > 0)
                {
                    FlashFile = Value;
                    byte[] Image = File.Exists(FlashFile) ? File.ReadAllBytes(FlashFile) : new byte[0];
                    Array.Copy(Image, Flash, Math.Min(Image.Length, FlashSize));
                }
                else
                    throw new ApplicationException("unknown option " + Arg);
            }
        }

        static byte[] Hex(string Text)
        {
            return Text.Length % 2 == 0 && Text.All(Uri.IsHexDigit) ? Convert.FromHexString(Text) : null;
        }

        static byte HexByte(string Text, string What)
        {
            if (!byte.TryParse(Text, NumberStyles.AllowHexSpecifier, null, out byte Value))
                throw new ApplicationException("invalid " + What + " " + Text);
            return Value;
        }

        static void Send(byte[] Bytes)
        {
            Port.Write(Bytes, 0, Bytes.Length);
        }

        static void EnterBootloader()
        {
            Console.WriteLine("Bootloader mode");
            Bootloader = true;
            Frame.Clear();
        }

        static bool OutOfBand(byte Byte)
        {
            if (Byte == '!')
                EnterBootloader();
            else if (Byte == '?')
            {
                Console.WriteLine("Version query");
                Send(Encoding.ASCII.GetBytes(VersionString + "\r"));
            }
            return Byte == '!' || Byte == '?' || Byte == 0xFF;
        }

        static void FeedBootloader(byte Byte)
        {
            if (Escaped)
            {
                Escaped = false;
                Frame.Add(Byte);
            }
            else if (Byte == STX)
            {
                InFrame = true;
                Frame.Clear();
            }
            else if (InFrame && Byte == DLE)
                Escaped = true;
            else if (InFrame && Byte == ETX)
            {
                byte[] Data = Frame.ToArray();
                InFrame = false;
                Frame.Clear();
                HandleBootFrame(Data);
            }
            else if (InFrame)
                Frame.Add(Byte);
        }

        static void FeedASCII(byte Byte)
        {
            if (Byte == '\n' || (Frame.Count == 0 && OutOfBand(Byte)))
                return;
            if (Byte != '\r')
            {
                Frame.Add(Byte);
                return;
            }
            string Line = Encoding.Latin1.GetString(Frame.ToArray());
            Frame.Clear();
            if (Line.Length == 0)
                return;
            byte[] Command = Hex(Line);
            if (Command == null)
                Console.WriteLine("SP unreadable line " + Line);
            byte[] Answer = Command == null ? FinishSP(new List<byte> { 5 }) : HandleSP(Command);
            Send(Encoding.ASCII.GetBytes(Convert.ToHexString(Answer) + "\r"));
        }

        static void FeedBinary(byte Byte)
        {
            Frame.Add(Byte);
            if (Frame.Count < 2 || Frame.Count < 2 + (Frame[0] | Frame[1] << 8))
                return;
            byte[] Command = Frame.GetRange(2, Frame.Count - 2).ToArray();
            Frame.Clear();
            if (Command.Length == 0)
                return;
            List<byte> Packet = new List<byte>(HandleSP(Command));
            Packet.InsertRange(0, new byte[] { (byte)Packet.Count, (byte)(Packet.Count >> 8) });
            Send(Packet.ToArray());
        }

        static ushort CRC(IList<byte> Bytes)
        {
            ushort Value = 0xFFFF;
            foreach (byte Next in Bytes)
            {
                byte Byte = (byte)(Next ^ (byte)Value);
                Byte ^= (byte)(Byte << 4);
                Value = (ushort)(((Byte << 8) | (Value >> 8)) ^ (Byte >> 4) ^ (Byte << 3));
            }
            return Value;
        }

        static byte[] FinishSP(List<byte> Answer)
        {
            if (UseCRC)
                AddShort(Answer, CRC(Answer));
            return Answer.ToArray();
        }

        static byte[] HandleSP(byte[] Command)
        {
            if (UseCRC && (Command.Length < 2 || CRC(Command) != 0))
            {
                Console.WriteLine("SP wrong CRC " + Convert.ToHexString(Command));
                return FinishSP(new List<byte> { 5 });
            }
            Reader Params = new Reader(Command[..(UseCRC ? Command.Length - 2 : Command.Length)]);
            List<byte> Answer = new List<byte> { 0 };
            string Name = "SP";
            try
            {
                int Api = Params.Byte();
                int Function = Params.Byte();
                string ApiName = Api switch { 0 => "SYS", 1 => "IO", 2 => "MEM", 4 => "PERIPH", 5 => "RF", 19 => "LF", _ => null };
                Name = $"SP {ApiName} {Function:X2}";
                string Text = ApiName == null ? null : ExecuteSP(Api << 8 | Function, Params, Answer);
                if (Text == null)
                {
                    Console.WriteLine($"SP unknown {Api:X2} {Function:X2}");
                    return FinishSP(new List<byte> { 1 });
                }
                Console.WriteLine(Name + " " + Text);
            }
            catch (ApplicationException)
            {
                Console.WriteLine(Name + " missing parameter");
                return FinishSP(new List<byte> { 2 });
            }
            return FinishSP(Answer);
        }

        static string ExecuteSP(int Code, Reader Params, List<byte> Answer)
        {
            switch (Code)
            {
                case 0x0002:
                    EnterBootloader();
                    return "StartBootloader";
                case 0x0004:
                {
                    int Max = Params.Byte();
                    Answer.Add((byte)Math.Min(Max, VersionString.Length));
                    Answer.AddRange(Encoding.ASCII.GetBytes(VersionString.Substring(0, Answer[1])));
                    return "GetVersionString " + Max;
                }
                case 0x0008:
                    Answer.AddRange(DeviceID);
                    return "GetDeviceUID";
                // Bytes written to a channel are queued per channel and handed back by ReadBytes
                // on that same channel, like a loopback, whereas a reader sends them out over that
                // channel's interface.
                case 0x0100:
                case 0x010D:
                {
                    byte Channel = Params.Byte();
                    byte[] Bytes = Params.Bytes(Code == 0x0100 ? 1 : Params.UShort());
                    foreach (byte Value in Bytes)
                        GetChannel(Channel).Enqueue(Value);
                    if (Code == 0x010D)
                        AddShort(Answer, Bytes.Length);
                    return $"{(Code == 0x0100 ? "WriteByte" : "WriteBytes")} {Channel} {Convert.ToHexString(Bytes)}";
                }
                case 0x010E:
                {
                    byte Channel = Params.Byte();
                    Queue<byte> Queue = GetChannel(Channel);
                    int Count = Math.Min(Params.UShort(), Queue.Count);
                    AddShort(Answer, Count);
                    for (int i = 0; i < Count; i++)
                        Answer.Add(Queue.Dequeue());
                    return $"ReadBytes {Channel} {Count} bytes";
                }
                case 0x0201:
                case 0x0202:
                {
                    int Count = Params.UShort();
                    AddShort(Answer, Count);
                    Answer.AddRange(Code == 0x0201 ? Params.Bytes(Count) : Enumerable.Repeat(Params.Byte(), Count));
                    return $"{(Code == 0x0201 ? "CopyBytes" : "FillBytes")} {Count} bytes";
                }
                case 0x0407:
                    // Beep only reads its volume and timing parameters and logs them. No sound is
                    // made, whereas a reader would drive its beeper, and the answer is just the
                    // success byte.
                    return $"Beep volume {Params.Byte()} frequency {Params.UShort()} on {Params.UShort()} off {Params.UShort()}";
                // The LED commands likewise only log their LED byte, and no LED state is kept,
                // whereas a reader switches its LEDs; LEDBlink below behaves the same.
                case >= 0x0410 and <= 0x0413:
                    return new[] { "LEDInit", "LEDOn", "LEDOff", "LEDToggle" }[Code - 0x0410] + $" {Params.Byte():X2}";
                case 0x0414:
                    return $"LEDBlink {Params.Byte():X2} on {Params.UShort()} off {Params.UShort()}";
                case 0x0500:
                {
                    int Max = Params.Byte();
                    uint Mask = TagType >= 0x80 ? HFMask : TagType >= 0x40 ? LFMask : 0xFFFFFFFF;
                    if (TagType < 0 || (Mask & (1u << (TagType & 0x1F))) == 0)
                    {
                        Answer.Add(0);
                        return "SearchTag no tag";
                    }
                    byte[] ID = TagID[..Math.Min(Max, TagID.Length)];
                    Answer.AddRange(new byte[] { 1, (byte)TagType, (byte)TagBits, (byte)ID.Length });
                    Answer.AddRange(ID);
                    return $"SearchTag {TagType:X2} {Convert.ToHexString(ID)}";
                }
                case 0x0501:
                    return "SetRFOff";
                case 0x0502:
                    LFMask = Params.UInt();
                    HFMask = Params.UInt();
                    return $"SetTagTypes {LFMask:X8} {HFMask:X8}";
                case 0x1300:
                {
                    byte[] Sequence = Params.Bytes(Params.UShort());
                    int Count = Params.UShort();
                    Answer.Add(1);
                    AddShort(Answer, Count);
                    for (int i = 0; i < Count / 2; i++)
                        AddShort(Answer, Sequence.Length == 0 ? 0 : Sequence[i % Sequence.Length]);
                    return $"LFSequencer {Convert.ToHexString(Sequence)} rx {Count} bytes";
                }
            }
            return null;
        }

        static Queue<byte> GetChannel(byte Channel)
        {
            Channels.TryAdd(Channel, new Queue<byte>());
            return Channels[Channel];
        }

        static void AddShort(List<byte> Bytes, int Value)
        {
            Bytes.Add((byte)Value);
            Bytes.Add((byte)(Value >> 8));
        }

        static void HandleBootFrame(byte[] Data)
        {
            int Sum = Data.Sum(Byte => Byte) & 0xFF;
            if (Data.Length < 3 || Sum != 0 || Data.Length - 3 != (Data[0] | Data[1] << 8))
            {
                Console.WriteLine("Bad frame " + Convert.ToHexString(Data) + (Sum != 0 ? " (wrong checksum)" : " (wrong length)"));
                return;
            }
            List<byte> Answer = new List<byte> { 0 };
            bool StartApp = Data.Length > 3 && Data[2] == 0x09;
            try
            {
                string Text = ExecuteBoot(new Reader(Data[2..^1]), Answer);
                Console.WriteLine(Text + (Answer[0] != 0 ? " -> error " + Answer[0] : ""));
            }
            catch (ApplicationException)
            {
                Console.WriteLine($"Command {Data[2]:X2} with wrong parameters");
                Answer = new List<byte> { 5 };
            }
            List<byte> Body = new List<byte> { (byte)Answer.Count, (byte)(Answer.Count >> 8) };
            Body.AddRange(Answer);
            Body.Add((byte)-Body.Sum(Byte => Byte));
            List<byte> Packet = new List<byte> { STX, STX };
            foreach (byte Byte in Body)
            {
                if (Byte == STX || Byte == ETX || Byte == DLE)
                    Packet.Add(DLE);
                Packet.Add(Byte);
            }
            Packet.Add(ETX);
            Send(Packet.ToArray());
            if (StartApp)
            {
                Console.WriteLine("Firmware mode");
                Bootloader = false;
                Frame.Clear();
            }
        }

        static string ExecuteBoot(Reader Params, List<byte> Answer)
        {
            if (Params.Left == 0)
            {
                Answer[0] = 1;
                return "Empty command";
            }
            byte Code = Params.Byte();
            switch (Code)
            {
                case 0x00:
                    Answer.AddRange(new byte[] { 0x25, 0x01, DeviceType, 16 });
                    return "RD_VER";
                case 0x0D:
                    Answer.AddRange(new byte[] { 0x80, 0x00, 0x02, 0x00, 0x50, 0x04 });
                    return "RD_FWINFO";
                case 0x11:
                    Answer.AddRange(DeviceID);
                    return "RD_DEVID";
                case 0x10:
                case 0x13:
                {
                    uint Address = Params.UInt();
                    int Count = Code == 0x10 ? Params.UShort() : Params.Left;
                    if (Address + (long)Count > Info.Length)
                        Answer[0] = 9;
                    else if (Code == 0x10)
                        Answer.AddRange(Info[(int)Address..((int)Address + Count)]);
                    else
                        Params.Rest().CopyTo(Info, (int)Address);
                    return $"{(Code == 0x10 ? "RD_INFO" : "WR_INFO")} {Address:X8} {Count} bytes";
                }
                case 0x0C:
                {
                    uint Mask = Params.UInt();
                    for (int Sector = 0; Sector < 12; Sector++)
                    {
                        if ((Mask & (1u << Sector)) != 0)
                            Array.Fill(Flash, (byte)0xFF, Sector < 5 ? Sector * 0x4000 : (Sector - 4) * 0x20000, Sector < 4 ? 0x4000 : Sector == 4 ? 0x10000 : 0x20000);
                    }
                    SaveFlash();
                    return $"FLASH_ERASE {Mask:X8}";
                }
                case 0x08:
                    IV = Params.Rest();
                    return $"CRYPT_INIT {IV.Length} bytes";
                case 0x02:
                case 0x0E:
                {
                    uint Address = Params.UInt();
                    byte[] Bytes = Params.Rest();
                    if (Address < FlashBase || Address - FlashBase + (long)Bytes.Length > FlashSize)
                        Answer[0] = 9;
                    else
                    {
                        Bytes.CopyTo(Flash, (int)(Address - FlashBase));
                        SaveFlash();
                    }
                    return $"{(Code == 0x02 ? "WR_MEM" : "WR_APP")} {Address:X8} {Bytes.Length} bytes";
                }
                case 0x09:
                    return "START_APP";
            }
            Answer[0] = 1;
            return $"Unknown command {Code:X2}";
        }

        static void SaveFlash()
        {
            if (FlashFile != null)
                File.WriteAllBytes(FlashFile, Flash);
        }
    }
}
