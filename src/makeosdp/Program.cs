/*
 * Converts a firmware image file into an OSDP image using the options parsed by Global.Init. It
 * checks the options, then builds a header in memory. The header holds an optional version-2 meta
 * block, the code lengths and IVs for one firmware part and one app, a device type byte, a 4-byte
 * key ID and two 4-byte zero fields. The firmware code, if present, follows, then the app code.
 * The output file is created only after everything has been assembled. Any exception is logged and
 * gives exit code 1.
 */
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
                // Both file options are required; parsing alone does not enforce them.
                if ( Global.InputFirmwareImage == null ) throw new ApplicationException( "Please specify an input firmware image" );
                if ( Global.OutputOSDPImage == null ) throw new ApplicationException( "Please specify an output OSDP image" );
                switch (Global.OutputHeaderVersion)
                {
                    case 0:
                        if (Global.BranchVersion >= 0) Log.WriteLine( "Info: There is no meta info needed here" );
                        break;
                    case 2:
                        // Header version 2 needs the four meta bytes; version 0 accepts them and
                        // only logs a note.
                        if (Global.BranchVersion < 0) throw new ApplicationException( "Specifying meta info is mandatory" );
                        break;
                    default: throw new ApplicationException( "Internal error 317" );
                }


                FlashImage Img = new FlashImage( Global.InputFirmwareImage );
                bool v2 = Global.OutputHeaderVersion == 2;


                List<byte> ImageBytes = new List<byte>();
                // Writer is built on ImageBytes, whose contents are written to the output file at
                // the end.
                ByteListWriter Writer = new ByteListWriter( ImageBytes );


                // The first byte carries the header version: 0x02 or 0x00.
                Writer.WriteByte( v2 ? 0x02 : 0x00, "" );

                if (v2)
                {
                    Writer.WriteByte( 0x00, "" );
                    // Values are stored high byte first. For example, -b0503... gives
                    // BranchVersion 0x0503, written as 0x05, 0x03.
                    Writer.WriteByte( Global.BranchVersion / 256, "" );
                    Writer.WriteByte( Global.BranchVersion % 256, "" );
                    Writer.WriteByte( Global.MinBranchVersion / 256, "" );
                    Writer.WriteByte( Global.MinBranchVersion % 256, "" );
                }

                if ( Img.Firmwares.Length > 1 ) throw new ApplicationException( "Multi-BIX images are not supported" );
                // A firmware part is optional; without one, a zero length and zero IV length are
                // written in its place.
                FlashImage.Firmware Firmware = (Img.Firmwares.Length == 0) ? null : Img.Firmwares[ 0 ];
                if (Firmware != null)
                {
                    // Exactly one contiguous code block is required, because only one length and
                    // one start address are recorded.
                    if ( Firmware.Code.Blocks.Count != 1 ) throw new ApplicationException( "Invalid BIX file (code 83)" );
                    Writer.WriteInt( Firmware.Code.Blocks[ 0 ].Data.Count, "" );
                    Writer.WriteByte( Firmware.IV.Length, "" );
                    Writer.WriteBytes( Firmware.IV, "" );
                }
                else
                {
                    Writer.WriteInt( 0, "" );
                    Writer.WriteByte( 0, "" );
                }
                if (Img.Apps.Length > 1) throw new ApplicationException( "Multi-app images are not supported" );
                if (Img.Apps.Length == 0) throw new ApplicationException( "Image does not contain an app" );
                FlashImage.App App = Img.Apps[ 0 ];
                if ( App.Code.Blocks.Count != 1 ) throw new ApplicationException( "Invalid BIX file (code 84)" );
                Writer.WriteInt( App.Code.Blocks[ 0 ].Data.Count, "" );
                // An IV is written only for a custom-encrypted app; otherwise the IV length is 0.
                if (App.CustomEncrypted)
                {
                    Writer.WriteByte( App.IV.Length, "" );
                    Writer.WriteBytes( App.IV, "" );
                }
                else
                {
                    Writer.WriteByte( 0, "" );
                }

                // The device type comes from the firmware part if there is one, otherwise from the
                // app.
                if (Firmware != null)
                {
                    Writer.WriteByte( Firmware.ImageType.DeviceTypeValue, "" );
                }
                else
                {
                    Writer.WriteByte( App.ImageType.DeviceTypeValue, "" );
                }

                if (Img.KeyID != null)
                {
                    // A key ID of the wrong length is rejected. A missing key ID is written as
                    // four zero bytes, so the header layout stays the same either way.
                    if ( Img.KeyID.Length != 4 ) throw new ApplicationException( String.Format( "Key ID is {0} instead of expected {1} bytes", Img.KeyID.Length, 4 ) );
                    Writer.WriteBytes( Img.KeyID, "" );
                }
                else
                {
                    Writer.WriteBytes( new byte[ 4 ], "" );
                }

                // Two 4-byte zero fields follow the key ID.
                Writer.WriteBytes( new byte[ 4 ], "" );

                Writer.WriteBytes( new byte[ 4 ], "" );

                if (Firmware != null)
                {
                    // The code block is read from its own start address for its own length,
                    // passing 0xff as the default value.
                    Writer.WriteBytes( Firmware.Code.GetBytesDefault( Firmware.Code.Blocks[ 0 ].StartAddress, Firmware.Code.Blocks[ 0 ].Data.Count, 0xff ), "" );
                }

                Writer.WriteBytes( App.Code.GetBytesDefault( App.Code.Blocks[ 0 ].StartAddress, App.Code.Blocks[ 0 ].Data.Count, 0xff ), "" );


                // FileMode.Create replaces an existing file with the same name.
                using ( FileStream Stream = new FileStream( Global.OutputOSDPImage, FileMode.Create ) )
                {
                    Stream.Write( ImageBytes.ToArray(), 0, ImageBytes.Count );
                }
            }
            catch ( System.Exception e )
            {
                Log.WriteLine( "Error: " + e.Message );
                return 1;
            }

            return 0;
        }
    }
}
