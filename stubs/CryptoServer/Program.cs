// Stand-in for the crypto server that signs TWN4 apps; it is not the real server. It answers each
// CalcHashCommand with the SHA-1 of the command's bytes, and refuses a command without a user name.
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Dallatix;

namespace CryptoServer
{
    class Program
    {
        static int Main(string[] Args)
        {
            if (Args.Length != 2)
            {
                Console.WriteLine("Usage: CryptoServer <address> <port>");
                return 1;
            }
            TcpListener Listener = new TcpListener(IPAddress.Parse(Args[0]), int.Parse(Args[1]));
            Listener.Start();
            Console.WriteLine("Crypto server stand-in on {0}:{1}", Args[0], Args[1]);
            for (; ; )
            {
                using (TcpClient Client = Listener.AcceptTcpClient())
                {
                    try
                    {
                        NetworkStream Stream = Client.GetStream();
                        CryptoProtocol.CalcHashCommand Command = new CryptoProtocol.CalcHashCommand(new ByteStreamReader(Stream));
                        CryptoProtocol.CalcHashResult Result;
                        if (Command.UserName == "")
                            Result = new CryptoProtocol.CalcHashResult(1, "No user name given", new byte[0]);
                        else
                            Result = new CryptoProtocol.CalcHashResult(0, "", SHA1.HashData(Command.Bytes));
                        Console.WriteLine("CalcHash {0}\\{1} on {2}: {3} bytes, error {4}", Command.UserDomain, Command.UserName, Command.WSName, Command.Bytes.Length, Result.Error);
                        Result.Write(new ByteStreamWriter(Stream));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error: " + e.Message);
                    }
                }
            }
        }
    }
}
