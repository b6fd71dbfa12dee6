/*
 * Checks that a Logger forwards Write, WriteLine and HexDump to every logger added to it,
 * including another Logger, so the console and the file get identical text.
 */
using System;
using System.IO;
using Dallatix;
using Xunit;

namespace Dallatix.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void ConsoleAndFileReceiveTheSameLinesAlsoThroughAnotherLogger()
        {
            string FileName = Path.Combine(Helpers.TempDir(), "log.txt");
            // The local is named Console, so the real console must be reached as System.Console.
            // Out is restored in finally even if logging throws.
            StringWriter Console = new StringWriter();
            TextWriter Saved = System.Console.Out;
            System.Console.SetOut(Console);
            try
            {
                Logger Log = new Logger();
                Log.AddLogger(new ConsoleLogger());
                Log.AddLogger(new FileLogger(FileName));
                Logger Outer = new Logger();
                Outer.AddLogger(Log);

                Outer.Write("Bootloader: V{0} ({1})", "1.25", "Core");
                Outer.WriteLine();
                Log.WriteLine("{0} of {1}", 1, 2);
                // At 16 bytes per line, 18 bytes give one full line at offset 0000 and a second
                // line at 0010 holding 10 and 11.
                Log.HexDump(Helpers.Bytes(0, 18), 16);
            }
            finally
            {
                System.Console.SetOut(Saved);
            }

            string Expected = "Bootloader: V1.25 (Core)\r\n1 of 2\r\n" +
                "0000: 00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F\r\n0010: 10 11\r\n";
            Assert.Equal(Expected, Console.ToString());
            Assert.Equal(Expected, File.ReadAllText(FileName));
        }
    }
}
