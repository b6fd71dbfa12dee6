using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dallatix;

namespace Dallatix.Tests
{
    /// <summary>
    /// Runs the built programs and makes the files the tests feed them.
    /// </summary>
    public static class Helpers
    {
        public const uint CodeStart = 0x08010000;

        /// <summary>
        /// App code in two pieces with a gap, and in one short piece.
        /// </summary>
        public static readonly (uint, byte[])[] GappedCode = { (CodeStart, Bytes(0x20, 76)), (CodeStart + 0x100, Bytes(0xA0, 3)) };
        public static readonly (uint, byte[])[] ShortCode = { (CodeStart, Bytes(0x20, 40)) };

        public static string TempDir()
        {
            string Dir = Path.Combine(Path.GetTempPath(), "dallatix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            return Dir;
        }

        public static Process Start(string Program, string WorkDir, Dictionary<string, string> Env, params string[] Args)
        {
            ProcessStartInfo Info = new ProcessStartInfo("dotnet");
            Info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, Program + ".dll"));
            foreach (string Arg in Args)
                Info.ArgumentList.Add(Arg);
            Info.WorkingDirectory = WorkDir;
            Info.RedirectStandardOutput = true;
            Info.RedirectStandardError = true;
            Info.Environment["COMPUTERNAME"] = "WS1";
            Info.Environment["USERDOMAIN"] = "DOMAIN";
            Info.Environment["USERNAME"] = "tester";
            Info.Environment["CRYPTOSERVER"] = "127.0.0.1";
            if (Env != null)
                foreach (KeyValuePair<string, string> Pair in Env)
                    Info.Environment[Pair.Key] = Pair.Value;
            return Process.Start(Info);
        }

        /// <summary>
        /// Runs a program to its end and returns its exit code and everything it printed.
        /// </summary>
        public static (int, string) Run(string Program, string WorkDir, Dictionary<string, string> Env, params string[] Args)
        {
            using (Process P = Start(Program, WorkDir, Env, Args))
            {
                string Output = P.StandardOutput.ReadToEnd() + P.StandardError.ReadToEnd();
                P.WaitForExit();
                return (P.ExitCode, Output);
            }
        }

        public static (int, string) Run(string Program, string WorkDir, params string[] Args)
        {
            return Run(Program, WorkDir, null, Args);
        }

        /// <summary>
        /// Starts a stand-in and waits for the line that says it is ready.
        /// </summary>
        public static Process StartStandIn(string Program, string Ready, params string[] Args)
        {
            Process P = Start(Program, Path.GetTempPath(), null, Args);
            string Line;
            while ((Line = P.StandardOutput.ReadLine()) != null)
                if (Line.Contains(Ready))
                {
                    // Keeps reading what it prints, so it never waits on a full pipe.
                    P.StandardOutput.ReadToEndAsync();
                    return P;
                }
            throw new ApplicationException(Program + " did not start: " + P.StandardError.ReadToEnd());
        }

        public static void Stop(Process P)
        {
            P.Kill(true);
            P.WaitForExit();
            P.Dispose();
        }

        public static byte[] Bytes(int First, int Count)
        {
            return Enumerable.Range(First, Count).Select(i => (byte)i).ToArray();
        }

        /// <summary>
        /// An Intel HEX file holding each piece at its address, in lines of 16 bytes, with an
        /// extended linear address record before each piece.
        /// </summary>
        public static void WriteHex(string FileName, params (uint, byte[])[] Pieces)
        {
            List<string> Lines = new List<string>();
            foreach ((uint Address, byte[] Data) in Pieces)
            {
                Lines.Add(HexRecord(0, 4, new byte[] { (byte)(Address >> 24), (byte)(Address >> 16) }));
                for (int Pos = 0; Pos < Data.Length; Pos += 16)
                    Lines.Add(HexRecord((int)(Address & 0xFFFF) + Pos, 0, Data.Skip(Pos).Take(16).ToArray()));
            }
            Lines.Add(HexRecord(0, 1, new byte[0]));
            File.WriteAllLines(FileName, Lines);
        }

        public static string HexRecord(int Offset, int Type, byte[] Data)
        {
            List<byte> Record = new List<byte> { (byte)Data.Length, (byte)(Offset >> 8), (byte)Offset, (byte)Type };
            Record.AddRange(Data);
            Record.Add((byte)-Record.Sum(b => b));
            return ":" + Convert.ToHexString(Record.ToArray());
        }

        /// <summary>
        /// The 64 KB app area as the reader holds it: the pieces on 0xFF.
        /// </summary>
        public static byte[] AppArea(params (uint, byte[])[] Pieces)
        {
            byte[] Area = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();
            foreach ((uint Address, byte[] Data) in Pieces)
                Data.CopyTo(Area, Address - CodeStart);
            return Area;
        }

        /// <summary>
        /// Stores the CRC-32 of everything after the CRC field at code start + 4, as makeapp does.
        /// </summary>
        public static void SetCRC(byte[] Area)
        {
            BitConverter.GetBytes(Crc32(Area, 8, Area.Length - 8)).CopyTo(Area, 4);
        }

        /// <summary>
        /// Standard CRC-32 (reflected polynomial 0xEDB88320, start and final value inverted).
        /// </summary>
        public static uint Crc32(byte[] Bytes, int Offset, int Count)
        {
            uint Crc = 0xFFFFFFFF;
            for (int i = Offset; i < Offset + Count; i++)
            {
                Crc ^= Bytes[i];
                for (int Bit = 0; Bit < 8; Bit++)
                    Crc = ((Crc & 1) != 0) ? (Crc >> 1) ^ 0xEDB88320 : Crc >> 1;
            }
            return ~Crc;
        }

        /// <summary>
        /// A firmware image as the vendor ships it: flashinfo (version 3, device type, description,
        /// IV at 0x200), one code block at 0x08020000 and an eeprom segment.
        /// </summary>
        public static void WriteFirmware(string FileName, byte[] Code, byte[] IV)
        {
            Segment Info = new Segment("flashinfo", 0, 0xFFF, 8);
            Info.SetBytes(0, new byte[] { 3, 1, 0 });
            Info.SetValue(16, 0x80);
            Info.SetString(256, "Firmware");
            Info.SetBytes(0x200, IV);
            Segment CodeSeg = new Segment("code", 0x08020000, 0x080FFFFF, 8);
            CodeSeg.SetBytes(0x08020000, Code);
            Segment EEPROM = new Segment("eeprom", 0, 0xFF, 8);
            EEPROM.SetBytes(0, new byte[] { 1, 2 });
            Image Img = new Image();
            Img.Segments.AddRange(new[] { Info, CodeSeg, EEPROM });
            Img.Save(FileName, BinWriter.BinFileVersion4);
        }

        public static byte[] SegmentBytes(Segment s)
        {
            return s.GetBytes(s.Blocks[0].StartAddress, s.Blocks[0].Data.Count);
        }

        private static uint Word(byte[] Bytes, int Pos)
        {
            return (uint)((Bytes[Pos] << 24) | (Bytes[Pos + 1] << 16) | (Bytes[Pos + 2] << 8) | Bytes[Pos + 3]);
        }

        /// <summary>
        /// XTEA with 64 rounds and big-endian words, in CBC mode.
        /// </summary>
        public static byte[] DecryptCBC(byte[] Key, byte[] IV, byte[] Data)
        {
            uint[] K = { Word(Key, 0), Word(Key, 4), Word(Key, 8), Word(Key, 12) };
            byte[] Plain = new byte[Data.Length];
            byte[] Chain = IV;
            for (int Pos = 0; Pos < Data.Length; Pos += 8)
            {
                uint V0 = Word(Data, Pos), V1 = Word(Data, Pos + 4), Sum = unchecked(0x9E3779B9 * 64);
                for (int i = 0; i < 64; i++)
                {
                    V1 -= (((V0 << 4) ^ (V0 >> 5)) + V0) ^ (Sum + K[(Sum >> 11) & 3]);
                    Sum -= 0x9E3779B9;
                    V0 -= (((V1 << 4) ^ (V1 >> 5)) + V1) ^ (Sum + K[Sum & 3]);
                }
                for (int i = 0; i < 8; i++)
                    Plain[Pos + i] = (byte)(((i < 4 ? V0 : V1) >> (24 - 8 * (i % 4))) ^ Chain[i]);
                Chain = Data.Skip(Pos).Take(8).ToArray();
            }
            return Plain;
        }
    }
}
