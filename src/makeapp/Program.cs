/*
 * Builds a firmware output image from an Intel hex file, an app image or bix images, optionally
 * signing and custom-encrypting the code. Main checks the settings, adds a flashinfo/code pair per
 * bix file, then one appinfo/appcode pair from the app or hex input, and saves the result. For hex
 * input MakeAppImage loads the code, optionally fetches a 20-byte hash from a server, writes a
 * checksum and builds the info segment. TestAndEncrypt marks each info segment with the custom key
 * name and, given a key, encrypts the code with XTEA in CBC mode.
 */
using Dallatix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace makeapp {
  internal class Program {

    /// <summary>
    /// Table-driven 32-bit checksum taken a nibble at a time: each Update makes two lookups, low
    /// nibble first, so only the low 8 bits of its argument matter. Init zeroes the value and
    /// GetValue returns it with no final step.
    /// </summary>
    private class TCRC {
      private uint[] Table = new uint[16] { 0x4DBDF21C, 0x500AE278, 0x76D3D2D4, 0x6B64C2B0, 0x3B61B38C, 0x26D6A3E8, 0x000F9344, 0x1DB88320,
                                            0xA005713C, 0xBDB26158, 0x9B6B51F4, 0x86DC4190, 0xD6D930AC, 0xCB6E20C8, 0xEDB71064, 0xF0000000 };
      private uint Value;
      public void Init() {
        Value = 0x00000000;
      }
      public void Update(uint Byte) {
        Value = (Value >> 4) ^ Table[((Value ^ Byte) >> 0) & 0xF];
        Value = (Value >> 4) ^ Table[((Value ^ (Byte >> 4)) >> 0) & 0xF];
      }
      public uint GetValue() {
        return Value;
      }
    }

    /// <summary>
    /// Block cipher with the XTEA round structure on one 64-bit block (two words) under a 128-bit
    /// key; Init must run before Encrypt or Decrypt. The byte overloads work in place on the first
    /// 8 bytes, read as big-endian words.
    /// </summary>
    private class TXTEA {
      private const uint Delta = 0x9E3779B9;
      private int Rounds;
      private uint[] Key;
      private byte[] ConvertWordToBytes(uint Word) {
        return new byte[4] { (byte)(Word >> 24), (byte)(Word >> 16), (byte)(Word >> 8), (byte)(Word >> 0) };
      }
      /// <summary>
      /// Big-endian: {0x12, 0x34, 0x56, 0x78} gives 0x12345678; ConvertWordToBytes is the inverse.
      /// </summary>
      public uint ConvertBytesToWord(byte[] Bytes) {
        return (uint)((Bytes[0] << 24) & 0xFF000000) | (uint)((Bytes[1] << 16) & 0x00FF0000) | (uint)((Bytes[2] << 8) & 0x0000FF00) | (uint)((Bytes[3] << 0) & 0x000000FF);
      }
      public void Init(int Rounds, uint[] Key) {
        this.Rounds = Rounds;
        this.Key = new uint[4];
        this.Key[0] = Key[0];
        this.Key[1] = Key[1];
        this.Key[2] = Key[2];
        this.Key[3] = Key[3];
      }
      public void Encrypt(uint[] Vector) {
        uint Sum = 0;
        for (int i = 0; i < Rounds; i++) {
          Vector[0] += ((((Vector[1] << 4) ^ (Vector[1] >> 5)) + Vector[1]) ^ (Sum + Key[Sum & 3]));
          Sum += Delta;
          Vector[1] += ((((Vector[0] << 4) ^ (Vector[0] >> 5)) + Vector[0]) ^ (Sum + Key[(Sum >> 11) & 3]));
        }
      }
      public void Decrypt(uint[] Vector) {
        // Sum starts at Delta times Rounds modulo 2^32, so Decrypt runs the Encrypt rounds
        // backwards.
        uint Sum = Delta * (uint)Rounds;
        for (int i = 0; i < Rounds; i++) {
          Vector[1] -= ((((Vector[0] << 4) ^ (Vector[0] >> 5)) + Vector[0]) ^ (Sum + Key[(Sum >> 11) & 3]));
          Sum -= Delta;
          Vector[0] -= ((((Vector[1] << 4) ^ (Vector[1] >> 5)) + Vector[1]) ^ (Sum + Key[Sum & 3]));
        }
      }
      /// <summary>
      /// Key needs at least 16 bytes, read as four big-endian words.
      /// </summary>
      public void Init(int Rounds, byte[] Key) {
        this.Rounds = Rounds;
        this.Key = new uint[4];
        this.Key[0] = ConvertBytesToWord(Tools.CopyBytesFrom(Key, 0, 4));
        this.Key[1] = ConvertBytesToWord(Tools.CopyBytesFrom(Key, 4, 4));
        this.Key[2] = ConvertBytesToWord(Tools.CopyBytesFrom(Key, 8, 4));
        this.Key[3] = ConvertBytesToWord(Tools.CopyBytesFrom(Key, 12, 4));
      }
      public void Encrypt(byte[] Bytes) {
        uint[] Vector = new uint[2];
        Vector[0] = ConvertBytesToWord(Tools.CopyBytesFrom(Bytes, 0, 4));
        Vector[1] = ConvertBytesToWord(Tools.CopyBytesFrom(Bytes, 4, 4));
        Encrypt(Vector);
        ConvertWordToBytes(Vector[0]).CopyTo(Bytes, 0);
        ConvertWordToBytes(Vector[1]).CopyTo(Bytes, 4);
      }
      public void Decrypt(byte[] Bytes) {
        uint[] Vector = new uint[2];
        Vector[0] = ConvertBytesToWord(Tools.CopyBytesFrom(Bytes, 0, 4));
        Vector[1] = ConvertBytesToWord(Tools.CopyBytesFrom(Bytes, 4, 4));
        Decrypt(Vector);
        ConvertWordToBytes(Vector[0]).CopyTo(Bytes, 0);
        ConvertWordToBytes(Vector[1]).CopyTo(Bytes, 4);
      }
    }

    /// <summary>
    /// Holds the previous ciphertext block for CBC: Chain XORs it into the next plaintext block in
    /// place, and Store replaces it.
    /// </summary>
    private class TCBC {
      public byte[] Vector;
      public TCBC() {
        Vector = new byte[8];
      }
      public void Store(byte[] Vector) {
        for (int i = 0; i < 8; i++)
          this.Vector[i] = Vector[i];
      }
      public void Chain(byte[] Vector) {
        for (int i = 0; i < 8; i++)
          Vector[i] ^= this.Vector[i];
      }
    }

    private static Logger Log;

    /// <summary>
    /// Sends the code from 48 bytes past the segment start to the end of the last block, gaps read
    /// as 0xFF, with the workstation, domain and user names to the crypto server on port 41953. The
    /// 20-byte hash returned is written at offsets 28 to 47, ending just where the hashed range
    /// begins, so it never feeds its own input.
    /// </summary>
    private static void SignApp(Segment Code) {
      int Offset = 48;
      int SignOffset = 28;

      uint StartAddress = Code.StartAddress + (uint)Offset;
      Block LastBlock = Code.Blocks[Code.Blocks.Count - 1];
      // E.g. a last block at 0x08010400 holding 0x100 bytes gives 0x08010500 - 0x08010030 = 0x4D0
      // bytes.
      int Length = (int)(LastBlock.StartAddress + LastBlock.Data.Count - StartAddress);

      byte[] Bytes = Code.GetBytesDefault(Code.StartAddress + (uint)Offset, Length, 0xFF);

      Log.Write("Retrieving hash from host: ");
      byte[] Hash = null;
      TcpClientConnection Conn = null;
      CryptoProtocol.CalcHashResult Result;
      try {
        Conn = new TcpClientConnection(Global.CryptoServer, 41953);
        Conn.Open();
        CryptoClient Client = new CryptoClient(Conn);

        Result = Client.CalcHash(new CryptoProtocol.CalcHashCommand(Global.WSName, Global.UserDomain, Global.UserName, Bytes));
        Conn.Close();
        Hash = Result.Hash;

        Log.WriteLine("OK");
      } catch (Exception e) {
        // The connection is closed on failure before the exception reaches Main.
        if (Conn != null)
          Conn.Close();
        throw e;
      }

      // Server-side errors arrive as a nonzero Error code with a message, not as an exception.
      if (Result.Error != 0)
        throw new ApplicationException(Result.Message);
      if (Hash.Length != 20)
        throw new ApplicationException(string.Format("Unexpeced length of hash ({0})", Hash.Length));
      Log.WriteLine("Hash: " + Tools.ConvBytesToHexString(Hash));

      for (int i = 0; i < Hash.Length; i++)
        Code.SetValue(Code.StartAddress + (uint)SignOffset + (uint)i, Hash[i]);
    }

    /// <summary>
    /// Checksums every address from start + 8 through EndAddress, unused ones read as 0xFF, which
    /// for the code segment is 65528 bytes. The result is stored little-endian in bytes 4 to 7 at
    /// absolute addresses matching the segment MakeAppImage creates; e.g. 0x11223344 is written as
    /// 44 33 22 11.
    /// </summary>
    private static void SetCRC(Segment Code) {
      const int CRCPos = 4;
      const int CRCSize = 4;
      TCRC CRC = new TCRC();
      CRC.Init();
      for (uint Address = Code.StartAddress + CRCPos + CRCSize; Address <= Code.EndAddress; Address++) {
        CRC.Update(Code.GetValueDefault(Address, 0xFF));
      }
      uint CRCVal = CRC.GetValue();
      Code.SetValue(0x08010000 + CRCPos + 0, (CRCVal >> 0) & 0xFF);
      CRCVal >>= 8;
      Code.SetValue(0x08010000 + CRCPos + 1, (CRCVal >> 0) & 0xFF);
      CRCVal >>= 8;
      Code.SetValue(0x08010000 + CRCPos + 2, (CRCVal >> 0) & 0xFF);
      CRCVal >>= 8;
      Code.SetValue(0x08010000 + CRCPos + 3, (CRCVal >> 0) & 0xFF);
    }

    private static Image MakeAppImage(string HexFileNameIn, int ProdType, string DeviceName, byte[] MetaInfo) {
      Segment Code = new Segment("code", 0x08010000, 0x0801FFFF, 8);
      Code.LoadIntelHex(HexFileNameIn, ByteOrder.LITTLEENDIAN);
      // Signing runs before SetCRC so the checksum, which starts at offset 8, also covers the
      // hash. A file named SIGN in the current directory forces signing even without -s1.
      if (Global.DoSign || File.Exists("SIGN"))
        SignApp(Code);
      SetCRC(Code);

      Segment AppInfo = new Segment("appinfo", 0x00000000, 0x00000fff, 8);
      AppInfo.SetValue(0, 1);                         // version of app info
      AppInfo.SetValue(1, 1);                         // version of format
      AppInfo.SetValue(2, 0);                         // reserved
      // Product type sits at offset 16, up to 16 meta info bytes at 32 to 47, and the device name
      // from 256.
      AppInfo.SetValue(16, (uint)ProdType);
      if (MetaInfo != null)
        for (int i = 0; i < MetaInfo.Length; i++)
          AppInfo.SetValue((uint)(32 + i), MetaInfo[i]);
      AppInfo.SetString(256, DeviceName);

      // Copies the code in 8-byte chunks, keeping only chunks with at least one used byte and
      // filling their gaps with 0xFF, so the app code holds whole 8-byte blocks.
      Segment AppCode = new Segment("appcode", Code.StartAddress, Code.EndAddress, Code.BitsPerWord);
      for (uint Address = Code.StartAddress; Address <= Code.EndAddress; Address += 8)
        if (Code.RangeUsed(Address, 8))
          AppCode.AddValues(Address, Code.GetValuesDefault(Address, 8, 0xFF));

      Image Result = new Image();
      Result.Segments.Add(AppInfo);
      Result.Segments.Add(AppCode);
      return Result;
    }

    /// <summary>
    /// Does nothing without a custom key name. With a name only, it writes the name at 0x300 and
    /// leaves the code as is. With a key too, it stores the first 4 bytes of the key's SHA-256 at
    /// 0x310, sets both encrypted flags and replaces Code with an encrypted copy; Info changes in
    /// place.
    /// </summary>
    private static void TestAndEncrypt(ref Segment Info, ref Segment Code, bool GenerateIV) {
      if ((Global.CustomKeyName == null) && (Global.CustomKey != null))
        throw new ApplicationException("Custom key cannot be specified w/o custom key name");
      if (Global.CustomKeyName == null)
        return;
      // Any trace of earlier custom encryption (name, key hash, a stored IV when one is to be
      // generated, or either flag bit) is refused, so code is never encrypted twice.
      if (Info.RangeUsed(0x300, 4) || Info.RangeUsed(0x310, 16) ||
          (Info.RangeUsed(0x200, 8) && GenerateIV) ||
          ((Info.GetValue(0) & 8) != 0) ||
          ((Info.GetValue(16) & TWN4.DeviceType.EncryptedBitMask) != 0))
        throw new ApplicationException("Firmware is already custom encrypted");
      Info.SetString(0x300, Global.CustomKeyName);
      if (Global.CustomKey == null)
        return;
      Info.SetBytes(0x310, Tools.CopyBytesFrom(SHA256.Create().ComputeHash(Global.CustomKey), 0, 4));
      byte[] InitVector;
      // App images get a random 8-byte IV stored at 0x200; bix images use an all-zero IV that is
      // not stored.
      if (GenerateIV) {
        InitVector = new byte[8];
        using (RandomNumberGenerator Rng = RandomNumberGenerator.Create())
          Rng.GetBytes(InitVector);
        Info.SetBytes(0x200, InitVector);
      }
      else
        InitVector = Tools.FillBytes(0x00, 8);

      Info.SetValue(0, Info.GetValue(0) | 8);
      Info.SetValue(16, Info.GetValue(16) | TWN4.DeviceType.EncryptedBitMask);

      TCBC CBC = new TCBC();
      CBC.Store(InitVector);

      TXTEA CKE = new TXTEA();
      CKE.Init(64, Global.CustomKey);

      Segment EncCode = new Segment(Code.Name, Code.StartAddress, Code.EndAddress, 8);
      // A block with no stored bytes is skipped without advancing the chain, and missing bytes
      // inside a used block are encrypted as 0xFF.
      for (uint Address = Code.StartAddress; Address <= Code.EndAddress; Address += 8) {
        byte[] Buf = new byte[8];
        bool Values = false;
        for (uint i = 0; i < Buf.Length; i++) {
          if (Code.ValueExists(Address + i)) {
            Buf[i] = (byte)Code.GetValue(Address + i);
            Values = true;
          }
          else
            Buf[i] = 0xFF;
        }
        if (!Values)
          continue;                         // skip area where no values are stored

        CBC.Chain(Buf);                     // chain value
        CKE.Encrypt(Buf);                   // encrypt block
        CBC.Store(Buf);                     // store block
        EncCode.SetBytes(Address, Buf);
      }
      Code = EncCode;
    }

    // ------------------------------------------------------------------------

    private static int Main(string[] Args) {
      // Returns 0 on success; any exception, including the usage case, is logged by its message
      // and returns 1.
      Log = new Logger();
      Log.AddLogger(new ConsoleLogger());
      try {
        Global.Init(Log, Args);
        // The default -1 also fails here, so -t is required.
        if (Global.ProdType != 128)
          throw new ApplicationException("The specified product type is not supported");
        // Exactly one of -a and -h must be given.
        if (((Global.AppFileNameIn != null) && (Global.HexFileNameIn != null)) ||
            ((Global.AppFileNameIn == null) && (Global.HexFileNameIn == null)))
          throw new ApplicationException("Please specify either t4a or hex file");
        if (Global.FileNameOut == null)
          throw new ApplicationException("Please specify output file");

        Image BixImage = new Image();
        for (int i = 0; i < Global.BixFileNamesIn.Count; i++) {    // If there are any BIX files, add them...
          Image Image = new Image();
          Image.Load(Global.BixFileNamesIn[i]);
          // Each bix image must hold both a flashinfo and a code segment; pairs are encrypted
          // without a stored IV and added in the order given.
          int InfoIndex = Image.Segments.FindIndex("flashinfo");
          int CodeIndex = Image.Segments.FindIndex("code");
          if ((InfoIndex < 0) || (CodeIndex < 0))
            throw new ApplicationException("Missing information in given firmware image");
          Segment InfoSeg = Image.Segments[InfoIndex];
          Segment CodeSeg = Image.Segments[CodeIndex];
          TestAndEncrypt(ref InfoSeg, ref CodeSeg, false);
          BixImage.Segments.Add(InfoSeg);
          BixImage.Segments.Add(CodeSeg);
        }
        if (Global.AppFileNameIn != null) {
          Image AppImg = new Image();
          AppImg.Load(Global.AppFileNameIn);
          Segment AppInfo = AppImg.Segments["appinfo"];
          Segment AppCode = AppImg.Segments["appcode"];
          TestAndEncrypt(ref AppInfo, ref AppCode, true);
          BixImage.Segments.Add(AppInfo);
          BixImage.Segments.Add(AppCode);
        }
        if (Global.HexFileNameIn != null) {                 // Create and add app segments from hex input...
          Image AppImage = MakeAppImage(Global.HexFileNameIn, Global.ProdType, Global.DeviceName, Global.MetaInfo);
          Segment AppInfo = AppImage.Segments["appinfo"];
          Segment AppCode = AppImage.Segments["appcode"];
          TestAndEncrypt(ref AppInfo, ref AppCode, true);
          BixImage.Segments.Add(AppInfo);
          BixImage.Segments.Add(AppCode);
        }
        if (Global.FileNameOut != null)
          BixImage.Save(Global.FileNameOut, Global.OutputFormat);

        return 0;
      } catch (Exception e) {
        Log.WriteLine("Error: " + e.Message);
        return 1;
      }
    }
  }
}
