/*
 * Checks that makeapp signs through the CryptoServer process by printing the hash and storing it
 * in the app before the CRC is computed. It also stops with exit code 1 when no server runs or no
 * user name is set. Each test starts the server only for its run and stops it afterward.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Dallatix;
using Xunit;

namespace Dallatix.Tests
{
    /// <summary>
    /// makeapp signs through the crypto server stand-in on 127.0.0.1 and its fixed port; the
    /// tests of this class run one after the other.
    /// </summary>
    public class SigningTests
    {

        private static Process StartServer()
        {
            return Helpers.StartStandIn("CryptoServer", "stand-in on", "127.0.0.1", "41953");
        }

        [Fact]
        public void SignedAppHoldsTheServersHashBeforeItsCRC()
        {
            string Dir = Helpers.TempDir();
            Helpers.WriteHex(Path.Combine(Dir, "app.hex"), Helpers.GappedCode);
            Process Server = StartServer();
            (int Rc, string Output) = Helpers.Run("makeapp", Dir, "-tTWN4", "-nDoor", "-s1", "-happ.hex", "-oapp.bix");
            Helpers.Stop(Server);

            Assert.True(Rc == 0, Output);
            // The hash covers code start + 48 up to the last stored byte, gaps read as 0xFF.
            byte[] Area = Helpers.AppArea(Helpers.GappedCode);
            // 0x103 - 48 = 211 bytes are hashed. The 20-byte SHA-1 goes at 28 and ends at 48,
            // where the hashed range starts, and SetCRC runs after it is placed.
            byte[] Hash = SHA1.HashData(Area.Skip(48).Take(0x103 - 48).ToArray());
            Assert.Contains("Hash: " + Convert.ToHexString(Hash), Output);
            Hash.CopyTo(Area, 28);
            Helpers.SetCRC(Area);
            Image Img = new Image();
            Img.Load(Path.Combine(Dir, "app.bix"));
            Assert.Equal(Area.Take(80), Img.Segments["appcode"].GetBytes(Helpers.CodeStart, 80));
        }

        [Fact]
        public void SigningFailsWithoutServerOrUserName()
        {
            string Dir = Helpers.TempDir();
            Helpers.WriteHex(Path.Combine(Dir, "app.hex"), Helpers.GappedCode);
            // A SIGN file in the directory makes makeapp sign without -s, so with no server
            // running the connection is refused.
            File.WriteAllText(Path.Combine(Dir, "SIGN"), "");

            (int Rc, string Output) = Helpers.Run("makeapp", Dir, "-tTWN4", "-nDoor", "-happ.hex", "-oapp.bix");

            Assert.Equal(1, Rc);
            Assert.Contains("Error: Connection refused", Output);

            Process Server = StartServer();
            (Rc, Output) = Helpers.Run("makeapp", Dir, new Dictionary<string, string> { { "USERNAME", "" } }, "-tTWN4", "-nDoor", "-happ.hex", "-oapp.bix");
            Helpers.Stop(Server);

            Assert.Equal(1, Rc);
            Assert.Contains("Error: No user name given", Output);
            Assert.False(File.Exists(Path.Combine(Dir, "app.bix")));
        }
    }
}
