/*
 * Holds the tool's process-wide settings as static fields and fills them from the command line and
 * the environment. Init must run first: it stores the logger, parses every argument through
 * TestOption into the option fields, then reads the workstation, domain and user names and the
 * crypto server host. A bad, repeated or unknown option, or a missing required environment
 * variable, ends in an ApplicationException whose message the caller reports.
 */
using Dallatix;
using System;
using System.Collections.Generic;

namespace makeapp {
  public class Global {

    public static Logger Log;

    public static string[] Args;
    /// <summary>
    /// Stays at format 3 unless -v4 is given.
    /// </summary>
    public static int OutputFormat = BinReader.BinFileVersion3;

    public static string HexFileNameIn;
    public static string AppFileNameIn;
    public static List<string> BixFileNamesIn;
    public static string FileNameOut;

    /// <summary>
    /// Remains -1 until -t sets it, so a run without -t fails the product type check in Main.
    /// </summary>
    public static int ProdType = -1;
    public static string DeviceName;
    /// <summary>
    /// Stays null without -b; otherwise holds 1 to 16 bytes.
    /// </summary>
    public static byte[] MetaInfo = null;

    public static string CustomKeyString;
    public static byte[] CustomKey;
    public static string CustomKeyName;

    public static bool DoSign = false;
    public static string WSName;
    public static string UserDomain;
    public static string UserName;
    /// <summary>
    /// Host of the crypto server that signs apps; the environment variable CRYPTOSERVER overrides
    /// the default.
    /// </summary>
    public static string CryptoServer;

    /// <summary>
    /// Returns true only for "-" followed by OptionChar, after storing the rest of the argument in
    /// Variable; e.g. "-ofw.bix" with 'o' sets Variable to "fw.bix". Arguments not starting with
    /// '-', or naming another letter, return false and leave Variable untouched. A lone "-" throws,
    /// as do an empty value and, unless Multi, a Variable that is already non-null.
    /// </summary>
    private static bool TestOption(string Arg, char OptionChar, ref string Variable, string Desc, bool Multi) {
      if (Arg.Length < 1)
        return false;
      if (Arg[0] != '-')
        return false;
      if (Arg.Length < 2)
        throw new ApplicationException("Syntax error");
      if (Arg[1] != OptionChar)
        return false;
      if (!Multi && Variable != null)
        throw new ApplicationException(string.Format("Option used twice '{0}'", Arg));
      Variable = Arg.Substring(2);
      if (Variable == "")
        throw new ApplicationException(string.Format("Value expected for {0}", Desc));
      return true;
    }

    private static void ParseCommandLine(Logger Log) {
      if (Args.Length == 0) {
        Log.WriteLine("makeapp V1.09 (c)2025 Dallatix GmbH");
        Log.WriteLine("Usage:");
        Log.WriteLine("  makeapp [options]");
        Log.WriteLine();
        Log.WriteLine("Options:");
        Log.WriteLine("  -v[3 | 4] output file format");
        Log.WriteLine("  -t<product type>");
        Log.WriteLine("  -n<device name>");
        Log.WriteLine("  -b<branch version>");
        Log.WriteLine("  -k<custom key>");
        Log.WriteLine("  -d<key name>");
        Log.WriteLine("  -s[0 | 1] sign app");
        Log.WriteLine("  -h<file name> input hex file");
        Log.WriteLine("  -a<file name> input app file");
        Log.WriteLine("  -i<file name> input bix file");
        Log.WriteLine("  -o<file name> output file");
        Log.WriteLine();
        throw new ApplicationException("Nothing to do");
      }

      // Options are tried in turn and the first TestOption returning true handles the argument;
      // one matching no letter reaches the final Unknown option error.
      BixFileNamesIn = new List<string>();
      for (int i = 0; i < Args.Length; i++) {
        string Arg = Args[i];
        // Fresh for every argument, so -v, -t, -b and -s never trip the duplicate check and a
        // later repeat overrides an earlier one; -i relies on this to collect several names, while
        // options bound directly to a field, such as -o, fail when repeated.
        string Variable = null;

        if (TestOption(Arg, 'v', ref Variable, "output file format", false)) {
          if (Variable == "3")
            OutputFormat = BinReader.BinFileVersion3;
          else if (Variable == "4")
            OutputFormat = BinReader.BinFileVersion4;
          else
            throw new ApplicationException(string.Format("Invalid output file format '{0}'", Variable));
        }
        else if (TestOption(Arg, 'h', ref HexFileNameIn, "input hex file", false))
          continue;
        else if (TestOption(Arg, 'a', ref AppFileNameIn, "input app file", false))
          continue;
        else if (TestOption(Arg, 'i', ref Variable, "input bix file", true))
          BixFileNamesIn.Add(Variable);
        else if (TestOption(Arg, 'o', ref FileNameOut, "output file", false))
          continue;
        else if (TestOption(Arg, 't', ref Variable, "product type", false)) {
          // Only one product type string is accepted, and it maps to the code 128 that Main
          // requires.
          if (Variable == "TWN4")
            ProdType = 128;
          else
            throw new ApplicationException(string.Format("Invalid product type '{0}'", Variable));
        }
        else if (TestOption(Arg, 'n', ref DeviceName, "device name", false))
          continue;
        else if (TestOption(Arg, 'b', ref Variable, "meta info", false)) {
          // A null result means the value is not valid hex pairs; e.g. "0A1B" gives two bytes.
          MetaInfo = Tools.ConvTwoHexCharsPerByteToBytes(Variable);
          if (MetaInfo == null)
            throw new ApplicationException("Illegal hex bytes");
          if (MetaInfo.Length > 16)
            throw new ApplicationException("Up to 16 bytes are allowed for the meta info");
        }
        else if (TestOption(Arg, 'k', ref CustomKeyString, "custom key", false)) {
          CustomKey = Tools.ConvTwoHexCharsPerByteToBytes(CustomKeyString);
          if ((CustomKey == null) || (CustomKey.Length != 16))             // 32 bytes in HexString
            throw new ApplicationException("The key must be 32 hex characters");
        }
        else if (TestOption(Arg, 'd', ref CustomKeyName, "custom key name", false)) {
          if ((CustomKeyName.Length == 0) || (CustomKeyName.Length > 4))   // max 4 chars
            throw new ApplicationException("The key name must be 1-4 digits or upper case characters");
        }
        else if (TestOption(Arg, 's', ref Variable, "sign app", false)) {
          if (Variable == "0")
            DoSign = false;
          else if (Variable == "1")
            DoSign = true;
          else
            throw new ApplicationException(string.Format("Invalid option for signing '{0}'", Variable));
        }
        else
          throw new ApplicationException(string.Format("Unknown option '{0}'", Arg));
      }
    }

    /// <summary>
    /// Throws when the variable is unset; an exception from the lookup is logged first and then
    /// also ends in the throw, because Result stays null.
    /// </summary>
    public static string ReadEnvironmentVariable(string Variable) {
      string Result = null;
      try {
        Result = Environment.GetEnvironmentVariable(Variable);
      }
      catch (Exception e) {
        Log.WriteLine("Error: " + e.Message);
      }
      if (Result == null)
        throw new ApplicationException("Error: Environment variable" + Variable + " not specified");
      return Result;
    }

    public static void Init(Logger _Log, string[] _Args) {
      // Log must be set before parsing, since the usage text and environment errors are written
      // through it.
      Log = _Log;
      Args = _Args;
      ParseCommandLine(Log);
      WSName = ReadEnvironmentVariable("COMPUTERNAME");
      UserDomain = ReadEnvironmentVariable("USERDOMAIN");
      UserName = ReadEnvironmentVariable("USERNAME");
      // Unlike the three names above, a missing CRYPTOSERVER is not an error.
      CryptoServer = Environment.GetEnvironmentVariable("CRYPTOSERVER");
      if (CryptoServer == null)
        CryptoServer = "10.10.2.15";
    }
  }
}
