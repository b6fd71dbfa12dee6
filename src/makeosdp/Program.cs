using System;
using System.IO;
using System.Collections.Generic;
using Dallatix;
using static Dallatix.TWN4;


namespace makeosdp
{
    class Program
    {
        //========================================================================
        // Function: Main
        // Description: Application main function. This is the first function when the
        //              application is started.
        //========================================================================
        static int Main( string[] Args )
        {
            // Create a console logger.
            Logger Log = new Logger();
            Log.AddLogger( new ConsoleLogger() );

            try
            {
                Global.Init( Log, Args );
                // Both file options are checked here, after parsing, so their order on the command
                // line does not matter.
                if ( Global.InputFirmwareImage == null ) throw new ApplicationException( "Please specify an input firmware image" );
                if ( Global.OutputOSDPImage == null ) throw new ApplicationException( "Please specify an output OSDP image" );
                switch (Global.OutputHeaderVersion)
                {
                    case 0:
                        // Version 0 has no meta-info field, so a given -b is only reported and
                        // then ignored.
                        if (Global.BranchVersion >= 0) Log.WriteLine( "Info: There is no meta info needed here" );
                        break;
                    case 2:
                        // Version 2 writes branch versions into the header and cannot go on
                        // without them.
                        if (Global.BranchVersion < 0) throw new ApplicationException( "Specifying meta info is mandatory" );
                        break;
                    default: throw new ApplicationException( "Internal error 317" );
                }


                FlashImage i = new FlashImage( Global.InputFirmwareImage );
                bool v2 = Global.OutputHeaderVersion == 2;


                List<byte> l = new List<byte>();
                ByteListWriter w = new ByteListWriter( l );


                // Header layout: version byte; for v2, a zero byte and two big-endian 16-bit
                // branch values; then for each of firmware and app a 4-byte size, an IV length
                // byte and the IV; then device type, 4-byte key ID, two zeroed 4-byte fields, and
                // finally the code blocks.
                w.WriteByte( v2 ? 0x02 : 0x00, "" );

                if (v2)
                {
                    w.WriteByte( 0x00, "" );
                    // Big-endian split, e.g. 0x1234 is written as 0x12 then 0x34.
                    w.WriteByte( Global.BranchVersion / 256, "" );
                    w.WriteByte( Global.BranchVersion % 256, "" );
                    w.WriteByte( Global.MinBranchVersion / 256, "" );
                    w.WriteByte( Global.MinBranchVersion % 256, "" );
                }

                // An image may lack the firmware part; then zero size and zero IV length stand in
                // its place so the header layout stays fixed.
                if ( i.Firmwares.Length > 1 ) throw new ApplicationException( "Multi-BIX images are not supported" );
                FlashImage.Firmware f = (i.Firmwares.Length == 0) ? null : i.Firmwares[ 0 ];
                if (f != null)
                {
                    // Exactly one contiguous code block is required, because the header holds a
                    // single size per part.
                    if ( f.Code.Blocks.Count != 1 ) throw new ApplicationException( "Invalid BIX file (code 83)" );
                    w.WriteInt( f.Code.Blocks[ 0 ].Data.Count, "" );
                    w.WriteByte( f.IV.Length, "" );
                    w.WriteBytes( f.IV, "" );
                }
                else
                {
                    w.WriteInt( 0, "" );
                    w.WriteByte( 0, "" );
                }
                if (i.Apps.Length > 1) throw new ApplicationException( "Multi-app images are not supported" );
                if (i.Apps.Length == 0) throw new ApplicationException( "Image does not contain an app" );
                FlashImage.App a = i.Apps[ 0 ];
                if ( a.Code.Blocks.Count != 1 ) throw new ApplicationException( "Invalid BIX file (code 84)" );
                w.WriteInt( a.Code.Blocks[ 0 ].Data.Count, "" );
                // An IV is written only for a custom-encrypted app; otherwise its length byte is 0
                // and no IV bytes follow.
                if (a.CustomEncrypted)
                {
                    w.WriteByte( a.IV.Length, "" );
                    w.WriteBytes( a.IV, "" );
                }
                else
                {
                    w.WriteByte( 0, "" );
                }

                // Device type comes from the firmware when present, else from the app.
                if (f != null)
                {
                    w.WriteByte( f.ImageType.DeviceTypeValue, "" );
                }
                else
                {
                    w.WriteByte( a.ImageType.DeviceTypeValue, "" );
                }

                if (i.KeyID != null)
                {
                    // The key-ID field is a fixed four bytes; a missing key ID is written as four
                    // zero bytes.
                    if ( i.KeyID.Length != 4 ) throw new ApplicationException( String.Format( "Key ID is {0} instead of expected {1} bytes", i.KeyID.Length, 4 ) );
                    w.WriteBytes( i.KeyID, "" );
                }
                else
                {
                    w.WriteBytes( new byte[ 4 ], "" );
                }

                w.WriteBytes( new byte[ 4 ], "" );

                w.WriteBytes( new byte[ 4 ], "" );

                if (f != null)
                {
                    // Code follows the header in the same order as the sizes: firmware first, then
                    // app, with gaps filled with 0xff.
                    w.WriteBytes( f.Code.GetBytesDefault( f.Code.Blocks[ 0 ].StartAddress, f.Code.Blocks[ 0 ].Data.Count, 0xff ), "" );
                }

                w.WriteBytes( a.Code.GetBytesDefault( a.Code.Blocks[ 0 ].StartAddress, a.Code.Blocks[ 0 ].Data.Count, 0xff ), "" );


                // FileMode.Create overwrites an existing output file; nothing is written unless
                // every check above has passed.
                using ( FileStream F = new FileStream( Global.OutputOSDPImage, FileMode.Create ) )
                {
                    F.Write( l.ToArray(), 0, l.Count );
                }
            }
            catch ( System.Exception e )
            {
                Log.WriteLine( "Error: " + e.Message );
                // Any error exits with code 1 after one "Error:" line.
                return 1;
            }

            return 0;
        }
    }
}
