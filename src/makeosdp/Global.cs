using System;
using Dallatix;
using Dallatix.AppBlaster;


namespace makeosdp
{
    /// <summary>
    /// Holds the parsed command-line settings and the shared logger as static state; Init must run
    /// before any other member is used.
    /// </summary>
    public class Global
    {
        public static Logger Log;
        public static string[] Args;

        /// <summary>
        /// Defaults to header version 2 when no -v option is given.
        /// </summary>
        public static int OutputHeaderVersion = 2;
        /// <summary>
        /// -1 means no -b option was given; Main requires meta info for header version 2.
        /// </summary>
        public static int BranchVersion = -1;
        public static int MinBranchVersion = -1;
        public static string InputFirmwareImage = null;
        public static string OutputOSDPImage = null;


        //========================================================================
        // Function: TestOption
        // Description: A command line option is checked against a given option character.
        //========================================================================

        private static bool TestOption(string Arg, char OptionChar, ref string Variable, string Desc, bool Multi)
        // Error handling: The caller must handle exceptions.
        {
            // An argument not starting with '-' is not an option, so it falls through to the
            // "Unknown option" error in ParseCommandLine.
            if (Arg.Length < 1) return false;
            if (Arg[0] != '-')  return false;
            // A bare "-" has no option letter and is rejected here, not reported as unknown.
            if (Arg.Length < 2) throw new ApplicationException("Syntax error");
            if (Arg[1] != OptionChar) return false;

            // For single-use options a second occurrence is an error; with Multi the later value
            // silently replaces the earlier one.
            if (!Multi && (Variable != null)) throw new ApplicationException( String.Format("Option used twice '{0}'", Arg) );
            // The value follows the option letter with no separator, e.g. "-isample.bix" gives
            // "sample.bix".
            Variable = Arg.Substring(2);
            // An option letter with nothing after it, such as "-o", is rejected.
            if ( Variable == "" ) throw new ApplicationException( String.Format("Value expected for {0}", Desc) );

            return true;
        }

        //========================================================================
        // Function: ParseCommandLine
        // Description: Parses the application's command line parameters
        //              and assigns them to the global variables.
        // Error handling: Exceptions are thrown and can be caught at the calling party.
        //========================================================================

        private static void ParseCommandLine( Dallatix.Logger Log )
        // Error handling: Exceptions are thrown and can be caught at the calling party.
        {

            // Go through the command line parameter and parse them.
            if ( Args.Length == 0 )
            {
                // With no arguments the usage text is printed and parsing aborts through an
                // exception, so Main returns 1.
                Log.WriteLine( CommonSettings.ProductName + " V1.03 (c)2025 " + CommonSettings.CompanyName );
                Log.WriteLine( "Usage:" );
                Log.WriteLine( "  " + CommonSettings.ProductName );
                Log.WriteLine( "    -v[0 | 2]     output header version" );
                Log.WriteLine( "    -b[hex bytes] meta info" );
                Log.WriteLine( "    -i<file name> input firmware image" );
                Log.WriteLine( "    -o<file name> output osdp image" );
                Log.WriteLine( "Example:" );
                Log.WriteLine( "  " + CommonSettings.ProductName + " -v2 -b503 -isampleimage.bix -osampleimage.bix.osdp" );
                throw new ApplicationException( "Nothing to do" );
            }

            for ( int i=0; i < Args.Length; i++ )
            {
                string Param = Args[i];

                // output header version
                string OutputHeaderVersionStr = null;
                // The local string starts as null on each argument, so the "used twice" check in
                // TestOption never fires for -v or -b; a repeated -v or -b simply overrides.
                if ( TestOption( Param, 'v', ref OutputHeaderVersionStr, "output header version", false ) )
                {
                    switch ( OutputHeaderVersionStr )
                    {
                        case "0": OutputHeaderVersion = 0; break;
                        case "2": OutputHeaderVersion = 2; break;
                        default: throw new ApplicationException( String.Format("Invalid output header version '"+OutputHeaderVersionStr+"'") );
                    }
                    continue;
                }

                // meta info
                string BranchAndMinBranch = null;
                if ( TestOption( Param, 'b', ref BranchAndMinBranch, "meta info", false ) )
                {
                    // Four bytes give two big-endian 16-bit values, e.g. "00050003" gives
                    // BranchVersion 5 and MinBranchVersion 3.
                    byte[] MetaInfo = Tools.ConvTwoHexCharsPerByteToBytes(BranchAndMinBranch);
                    if (MetaInfo == null) throw new ApplicationException( "Illegal hex bytes in the meta info" );
                    if (MetaInfo.Length != 4) throw new ApplicationException( "Four bytes are expected for the meta info" );
                    BranchVersion = MetaInfo[0] * 256 + MetaInfo[1];
                    MinBranchVersion = MetaInfo[2] * 256 + MetaInfo[3];
                    continue;
                }

                // input firmware image
                if ( TestOption( Param, 'i', ref InputFirmwareImage, "input firmware image", true ) )
                    continue;

                // output osdp image
                if ( TestOption( Param, 'o', ref OutputOSDPImage, "output osdp image", false ) )
                    continue;

                // Reached only for an argument that matched none of the option letters above.
                throw new ApplicationException( String.Format( "Unknown option '{0}'", Param ));
            }

        }

        //========================================================================
        // Function: ReadEnvironmentVariable
        // Description: Reads an environment variable and returns its value.
        //========================================================================

        public static string ReadEnvironmentVariable(string Variable)
        // Error handling: Exceptions are thrown and can be caught at the calling party.
        {
            // Any exception from the lookup is logged and ends up as the same "not specified"
            // error below.
            string Result = null;
            try
            {
                Result = System.Environment.GetEnvironmentVariable(Variable);
            }
            catch (System.Exception e)
            {
                Log.WriteLine("Error: " + e.Message);
            }
            // An unset variable yields null and is reported as an error; a variable set to an
            // empty string is returned as it is.
            if (Result == null) throw new ApplicationException("Error: Environment variable" + Variable + " not specified");

            return Result;
        }

        //========================================================================
        // Function: Init
        // Description: Initialize this module
        //========================================================================

        public static void Init( Dallatix.Logger _Log, string[] _Args )
        {
            // Log and Args must be assigned before parsing, because ParseCommandLine reads the
            // static Args.
            Log = _Log;
            Args = _Args;

            ParseCommandLine( Log );
        }

    }
}
