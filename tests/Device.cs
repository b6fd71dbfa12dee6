using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Dallatix;

namespace Dallatix.Tests
{
    /// <summary>
    /// The TWN4 stand-in on one of two pseudo-terminals that socat joins; Port is the other end.
    /// Its flash starts as zeros and is kept in FlashFile.
    /// </summary>
    public sealed class Device : IDisposable
    {
        public string Port;
        public string FlashFile;
        private Process Socat;
        private Process StandIn;

        public Device(params string[] Options)
        {
            string Dir = Helpers.TempDir();
            Port = Path.Combine(Dir, "host");
            string DevicePort = Path.Combine(Dir, "device");
            FlashFile = Path.Combine(Dir, "flash.bin");
            File.WriteAllBytes(FlashFile, new byte[0x100000]);
            Socat = Process.Start("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + DevicePort);
            // Waits at most 100 × 50 ms = 5 s for socat to create both links, and goes on even if
            // they are still missing.
            for (int i = 0; (i < 100) && !(File.Exists(Port) && File.Exists(DevicePort)); i++)
                Thread.Sleep(50);
            try
            {
                StandIn = Helpers.StartStandIn("TWN4Device", "TWN4 stand-in on", new[] { DevicePort, "-f" + FlashFile }.Concat(Options).ToArray());
            }
            catch
            {
                Socat.Kill();
                throw;
            }
        }

        public byte[] Flash(uint Address, int Count)
        {
            // File offset is the address minus 0x08000000, so address 0x08010000 reads from offset
            // 0x10000. Take returns fewer bytes when the range runs past the file's end.
            return File.ReadAllBytes(FlashFile).Skip((int)(Address - 0x08000000)).Take(Count).ToArray();
        }

        public void Dispose()
        {
            Helpers.Stop(StandIn);
            Socat.Kill();
            Socat.WaitForExit();
        }
    }

    /// <summary>
    /// Collects what a Logger writes.
    /// </summary>
    public class TextLog : LogDest
    {
        public StringBuilder Text = new StringBuilder();

        public TextLog()
        {
            NewLine = "\n";
        }

        public override void Write(string Text)
        {
            this.Text.Append(Text);
        }
    }
}
