// Example for the Dallatix library: programs a BIX image into a TWN4 on a serial port through its
// bootloader, starts the firmware and asks it for its version string over the Simple Protocol.
using System;
using Dallatix;

namespace Example
{
    class Program
    {
        static int Main(string[] Args)
        {
            TWN4 Reader = new TWN4(Args.Length > 0 ? Args[0] : null);
            Reader.Log.AddLogger(new ConsoleLogger());
            if (Args.Length != 2)
            {
                Reader.Log.WriteLine("Usage: Example <serial port> <bix file>");
                return 1;
            }
            try
            {
                Reader.StartBootloader();
                RS232Programmer Prog = new RS232Programmer(new RS232Connection(Args[0]));
                Reader.Connect(Prog);
                Programmer.ReadVersionResult BootVersion = Prog.ReadVersion();
                Reader.ShowDeviceInfo(BootVersion, "Firmware", Prog.ReadFirmwareInfo(), null);
                Reader.ProgramFirmware(Prog, new TWN4.FlashImage(Args[1]), BootVersion);
                Prog.StartFirmware();
                Prog.Close();

                SimpleProtocol Prot = new SimpleProtocol(new RS232Connection(Args[0]), SimpleProtocol.TProtocol.ASCII, false);
                Prot.Connection.Open();
                Reader.Log.WriteLine("Version: " + Prot.GetVersionString());
                Prot.Connection.Close();
                return 0;
            }
            catch (Exception e)
            {
                Reader.Log.WriteLine("Error: " + e.Message);
                return 1;
            }
        }
    }
}
