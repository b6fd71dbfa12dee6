/*
 * Models a reader device for a flashing tool and drives programming it. Static helpers and
 * DeviceType turn version strings and device-type bytes into numbers, hardware families and key
 * suffixes. InfoFlash parses the device's type-length-value info block, and CustomKeyInfo walks it
 * to decide whether a complete custom key is present. FlashImage loads an image file into Firmware
 * and App parts and checks that they agree with each other. At run time Connect opens a Programmer
 * with retries, and ProgramFirmware picks the first compatible firmware and app, erases flash
 * regions sized to the code and writes segments through ProgSegment, whose progress output uses
 * the shared Size and Pos fields.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;

using System.IO.Ports;



namespace Dallatix
{
    /// <summary>
    /// One instance is bound to one port name and writes every status message to its own Log; the
    /// literal port name "USB" switches the connection methods to USB device probing.
    /// </summary>
    public class TWN4
    {
        /// <summary>
        /// Receives all output of the instance methods; StartBootloader also attaches it to the
        /// connection's own logger so connection messages appear in the same place.
        /// </summary>
        public Logger Log;
        public string PortName;



        /// <summary>
        /// Accepts exactly the shape digit, dot, digit, digit and weights the digits by 100, 10 and
        /// 1, so "1.23" gives 1*100 + 2*10 + 3 = 123; a wrong length or any character out of place
        /// throws ApplicationException.
        /// </summary>
        public static int ConvertVersionStringToInt(string VersionString)
        {
            if (VersionString.Length != 4)
                throw new ApplicationException("Illegal length of version");
            if (VersionString[0] < '0' || VersionString[0] > '9' ||
                VersionString[1] != '.' ||
                VersionString[2] < '0' || VersionString[2] > '9' ||
                VersionString[3] < '0' || VersionString[3] > '9')
                throw new ApplicationException("Illegal format of version");
            return (VersionString[0] - '0') * 100 +
                   (VersionString[2] - '0') * 10 +
                   (VersionString[3] - '0');
        }



        /// <summary>
        /// Maps the key suffix letters produced by DeviceType.GetKeyChar to number strings; the
        /// empty suffix is "1", and anything else, including the "?" that GetKeyChar returns for
        /// unknown hardware, throws.
        /// </summary>
        public static string GetKeyNo(string KeyChar)
        {
            switch (KeyChar)
            {
                case "": return "1";
                case "L": return "2";
                case "C": return "3";
                case "N": return "4";
                default: throw new ApplicationException("Illegal key char");
            }
        }



        /// <summary>
        /// Same mapping as GetKeyNo except that the empty suffix is shown as nothing instead of
        /// "1"; unknown letters still throw because they are passed on to GetKeyNo.
        /// </summary>
        public static string GetKeyDispNo(string KeyChar)
        {
            return (KeyChar == "") ? "" : GetKeyNo(KeyChar);
        }



        /// <summary>
        /// Expands the one-letter hardware codes returned by DeviceType.GetHardwareChar; the "?"
        /// returned there for unknown hardware throws here.
        /// </summary>
        public static string GetHardwareNiceName(string HardwareChar)
        {
            switch (HardwareChar)
            {
                case "C": return "Core";
                case "M": return "Mini";
                case "N": return "Nano";
                default: throw new ApplicationException("Illegal hardware type");
            }
        }



        /// <summary>
        /// Holds a raw info block read from the device and its split into TLV records; parsing
        /// happens once in the constructor, and the decode and logging methods only read the stored
        /// list.
        /// </summary>
        public class InfoFlash
        {
            /// <summary>
            /// Kept exactly as passed in; CustomKeyInfo walks these bytes again itself instead of
            /// using TLVItems.
            /// </summary>
            public byte[] Data;
            public List<TLVItem> TLVItems;
            /// <summary>
            /// Offset at which parsing stopped, either the first NONE type byte or Data.Length;
            /// bytes after it are never parsed.
            /// </summary>
            public int UsedDataSpace;

            /// <summary>
            /// Type byte values of the records; NONE (0xFF) is treated as the end-of-records marker
            /// by both the InfoFlash constructor and CustomKeyInfo.
            /// </summary>
            public enum Types
            {
                PROD_NO = 0x04,
                PROD_TEST_OK = 0x17,
                CLEAR_FEATURES = 0x20,
                SET_FEATURES = 0x21,
                SERNO = 0x40,
                CUSTOM_KEY = 0xC4,
                CUSTOM_KEYID = 0x45,
                CUSTOM_KEYNAME = 0x46,
                CLEAR_CUSTOM_KEY = 0xC7,
                NONE = 0xFF,
            }

            /// <summary>
            /// One record laid out as a type byte, a length byte and that many value bytes, so a
            /// value can hold at most 255 bytes.
            /// </summary>
            public class TLVItem
            {
                /// <summary>
                /// Position of the type byte inside the whole block, printed in hexadecimal by
                /// ToString.
                /// </summary>
                public int Offset;
                public Types Type;
                public byte[] Value;

                /// <summary>
                /// Three bounds checks guard the header and value: the type byte must exist, the
                /// length byte must exist, and the value must fit. Comparing Offset &gt;
                /// Data.Length - Length avoids adding two ints; for a 10-byte block with a record
                /// at 6 and length 3, Offset is 8 after the header and 8 &gt; 7 throws.
                /// </summary>
                public TLVItem(byte[] Data, int Offset)
                {
                    if (Offset >= Data.Length) throw new ApplicationException("Invalid info block");
                    this.Offset = Offset;
                    Type = (Types)Data[Offset++];
                    if (Offset >= Data.Length) throw new ApplicationException("Invalid info block");
                    int Length = Data[Offset++];
                    if (Offset > Data.Length - Length) throw new ApplicationException("Invalid info block");
                    Value = Tools.CopyBytesFrom(Data, Offset, Length);
                    Offset += Length;
                }

                /// <summary>
                /// Header of two bytes plus the value; the InfoFlash constructor adds this to reach
                /// the next type byte.
                /// </summary>
                public int GetUsedDataSpace()
                {
                    return 2 + Value.Length;
                }

                /// <summary>
                /// Uses .NET ASCII decoding, so bytes above 0x7F come out as '?'.
                /// </summary>
                public string ConvertValueToString()
                {
                    return Encoding.ASCII.GetString(Value);
                }

                /// <summary>
                /// Builds a short letter code from option bytes: bits 0, 1, 2, 5, 6, 7 of byte 0
                /// give K, P, I, B, A, Q; bytes 3 and 2 form a number appended as N followed by its
                /// value; bits 3 and 4 add L and H after a comma; a nonzero low nibble of byte 1
                /// adds U for 1 and ? otherwise.
                /// </summary>
                public static string GetOptionsString(byte[] Options)
                {
                    // An empty array gives a placeholder text rather than an empty string; a
                    // nonzero array with no recognised bits can still return "".
                    if (Options.Length == 0) return "<no options>";
                    string OptionsString = "";
                    if ((Options[0] & 0x01) != 0) OptionsString += "K";
                    if ((Options[0] & 0x02) != 0) OptionsString += "P";
                    if ((Options[0] & 0x04) != 0) OptionsString += "I";
                    if ((Options[0] & 0x20) != 0) OptionsString += "B";
                    if ((Options[0] & 0x40) != 0) OptionsString += "A";
                    if ((Options[0] & 0x80) != 0) OptionsString += "Q";
                    // Byte 3 is the high part and byte 2 the low part; with only three bytes the
                    // multiply by 256 acts on zero, so byte 2 alone is used.
                    int NdefMax = 0;
                    if (Options.Length >= 4) NdefMax += Options[3];
                    NdefMax *= 256;
                    if (Options.Length >= 3) NdefMax += Options[2];
                    if (NdefMax != 0) OptionsString += String.Format("N{0}", NdefMax);
                    // Example: options {0x09, 0x01, 0x10, 0x00} give "K" from bit 0, then N16 from
                    // 0*256 + 0x10, then ",L" from bit 3 and ",U" from baud code 1, so the result
                    // is "KN16,L,U".
                    if ((Options[0] & 0x18) != 0)
                    {
                        if (OptionsString != "") OptionsString += ",";
                        if ((Options[0] & 0x08) != 0) OptionsString += "L";
                        if ((Options[0] & 0x10) != 0) OptionsString += "H";
                    }
                    if (Options.Length >= 2)
                    {
                        int BaudCode = Options[1] & 0x0F;
                        if (BaudCode != 0)
                        {
                            if (OptionsString != "") OptionsString += ",";
                            if (BaudCode == 1) OptionsString += "U";
                            else OptionsString += "?";
                        }
                    }
                    return OptionsString;
                }

                /// <summary>
                /// Writes one readable line per record when its type and value shape are
                /// recognised; every unrecognised case, such as a product number that is not 1 or 4
                /// bytes or a time stamp without the trailing Z, breaks out of the switch to the
                /// shared "Unexpected" line showing the raw record.
                /// </summary>
                public void Decode(Logger Log)
                {
                    switch (Type)
                    {
                        case Types.PROD_NO:
                            switch (Value.Length)
                            {
                                case 1:
                                    Log.WriteLine("      Adapter No: {0}", Value[0]);
                                    return;
                                // Four value bytes are read little-endian, so {0x01, 0x02, 0x00,
                                // 0x00} prints 2*256 + 1 = 513.
                                case 4:
                                    int ProdNo = Value[3];
                                    ProdNo *= 256;
                                    ProdNo += Value[2];
                                    ProdNo *= 256;
                                    ProdNo += Value[1];
                                    ProdNo *= 256;
                                    ProdNo += Value[0];
                                    Log.WriteLine("   Production No: {0}", ProdNo);
                                    return;
                            }
                            break;
                        case Types.PROD_TEST_OK:
                            // Expects twelve digits followed by 'Z'; the digits are regrouped with
                            // separators and a "20" prefix, so "aabbccddeeffZ" prints as
                            // "20aa-bb-cc dd:ee:ff".
                            if (Value.Length == 13)
                            {
                                string DateTime = ConvertValueToString();
                                if (DateTime[12] == 'Z')
                                {
                                    // Separators are inserted from the highest index down so that
                                    // each earlier insert position still refers to the original
                                    // characters.
                                    DateTime = DateTime.Substring(0, 12);
                                    DateTime = DateTime.Insert(10, ":");
                                    DateTime = DateTime.Insert(8, ":");
                                    DateTime = DateTime.Insert(6, " ");
                                    DateTime = DateTime.Insert(4, "-");
                                    DateTime = "20" + DateTime.Insert(2, "-");
                                    Log.WriteLine("      Time stamp: " + DateTime);
                                    return;
                                }
                            }
                            break;
                        case Types.CLEAR_FEATURES:
                            Log.WriteLine("   Clear Feature: " + GetOptionsString(Tools.CopyBytesFrom(Value, 1, Value.Length - 21)));
                            return;
                        case Types.SET_FEATURES:
                            Log.WriteLine("     Set Feature: " + GetOptionsString(Tools.CopyBytesFrom(Value, 1, Value.Length - 21)));
                            return;
                        case Types.SERNO:
                            Log.WriteLine("   Serial number: " + ConvertValueToString());
                            return;
                        case Types.CUSTOM_KEY:
                            Log.WriteLine("      Custom key: " + Tools.ConvBytesToHexStringWithSpace(Value));
                            return;
                        case Types.CUSTOM_KEYID:
                            Log.WriteLine("   Custom key ID: " + Tools.ConvBytesToHexStringWithSpace(Value));
                            return;
                        case Types.CUSTOM_KEYNAME:
                            Log.WriteLine(" Custom key name: " + ConvertValueToString());
                            return;
                        case Types.CLEAR_CUSTOM_KEY:
                            Log.WriteLine("Clear custom key: " + Tools.ConvBytesToHexStringWithSpace(Value));
                            return;
                    }
                    // Reached only by the break statements and by types not listed in the switch;
                    // every handled case returns before this line.
                    Log.WriteLine("      Unexpected: " + ToString());
                }

                /// <summary>
                /// Format is four hex digits of offset, then type and length as two hex digits each
                /// in angle brackets, then the value in spaced hex; a SERNO record of 3 bytes at
                /// offset 0x12 starts "0012: &lt;40&gt;&lt;03&gt; ".
                /// </summary>
                public override string ToString()
                {
                    return Offset.ToString("X4") + ": <" + ((int)Type).ToString("X2") + "><" + Value.Length.ToString("X2") + "> " + Tools.ConvBytesToHexStringWithSpace(Value);
                }
            }

            /// <summary>
            /// Walks the block record by record until the end or a NONE type byte; a malformed
            /// record throws from the TLVItem constructor and aborts the whole construction, so a
            /// partly filled list is never kept.
            /// </summary>
            public InfoFlash(byte[] Data)
            {
                this.Data = Data;
                TLVItems = new List<TLVItem>();
                int Pos = 0;
                while (Pos < Data.Length)
                {
                    // The end marker is checked before building an item, so a block filled with
                    // 0xFF yields an empty list and UsedDataSpace 0.
                    if (Data[Pos] == (byte)Types.NONE) break;
                    TLVItem Item = new TLVItem(Data, Pos);
                    TLVItems.Add(Item);
                    // Advancing by header plus value length keeps Pos on the next type byte; Pos
                    // can only stop exactly at Data.Length because the item constructor rejects
                    // values that run past the end.
                    Pos += Item.GetUsedDataSpace();
                }
                UsedDataSpace = Pos;
            }

            /// <summary>
            /// Logs the same block three ways in fixed order: a raw hex dump, one line per record
            /// from ToString, and the decoded lines from Decode.
            /// </summary>
            public void DecodeInfo(Logger Log)
            {
                Log.WriteLine("InfoBlock (raw)");
                Log.HexDump(Data, 16);
                Log.WriteLine("InfoBlock (TLV)");
                foreach (TLVItem Item in TLVItems) Log.WriteLine(Item.ToString());
                Log.WriteLine("InfoBlock (decoded)");
                foreach (TLVItem Item in TLVItems) Item.Decode(Log);
            }

            /// <summary>
            /// Inverse of the TLVItem layout; the length goes in one byte through a cast, so only
            /// values up to 255 bytes round-trip through TLVItem.
            /// </summary>
            public static byte[] BuildTLV(Types Type, byte[] Data)
            {
                byte[] TLV = new byte[2 + Data.Length];
                TLV[0] = (byte)Type;
                TLV[1] = (byte)Data.Length;
                Data.CopyTo(TLV, 2);
                return TLV;
            }


            /// <summary>
            /// Replays the key records of an info block as a state machine: CUSTOM_KEY (16 bytes)
            /// leads to HAVE_KEY, CUSTOM_KEYID (2 to 16 bytes) to HAVE_KEYID, CUSTOM_KEYNAME (1 to
            /// 4 bytes) to VALID, and CLEAR_CUSTOM_KEY with the same key goes back to NONE so a new
            /// key can follow. Only NONE and VALID survive construction.
            /// </summary>
            public class CustomKeyInfo
            {
                public const int MinVersionBootloader = 0x120;

                public enum States
                {
                    /// <summary>
                    /// INVALID is set only by the catch block in the constructor; HAVE_KEY and
                    /// HAVE_KEYID are intermediate states that make the constructor throw if the
                    /// walk ends in them.
                    /// </summary>
                    NONE, HAVE_KEY, HAVE_KEYID, VALID, INVALID
                }

                public States State;
                public byte[] Key;
                public byte[] KeyID;
                public string KeyName;
                /// <summary>
                /// Set only for the two accepted states; every other final state throws before the
                /// constructor returns.
                /// </summary>
                public string StateString;

                public CustomKeyInfo(InfoFlash Data)
                {
                    try
                    {
                        State = States.NONE;
                        int Ofs = 0;
                        // Reads the raw Data field itself with the same three bounds checks as
                        // TLVItem, so a truncated record becomes an exception that the catch turns
                        // into INVALID.
                        while (Ofs < Data.Data.Length)
                        {
                            Types Type = (Types)Data.Data[Ofs];
                            if (Type == Types.NONE) break;
                            ++Ofs;
                            if (Ofs >= Data.Data.Length) throw new ApplicationException("Custom key invalid info block");
                            int Length = Data.Data[Ofs++];
                            if (Ofs > Data.Data.Length - Length) throw new ApplicationException("Custom key invalid info block");
                            // Record types other than the four key types fall through the switch
                            // and are skipped by their length, so product and feature records may
                            // sit between key records.
                            switch (Type)
                            {
                                case Types.CUSTOM_KEY:
                                    // A second key record without an intervening clear breaks the
                                    // order and makes the whole block invalid.
                                    if (State != States.NONE) throw new ApplicationException("Custom key state order");
                                    if (Length != 16) throw new ApplicationException("Custom key length");
                                    Key = Tools.CopyBytesFrom(Data.Data, Ofs, 16);
                                    State = States.HAVE_KEY;
                                    break;
                                case Types.CUSTOM_KEYID:
                                    if (State != States.HAVE_KEY) throw new ApplicationException("Custom key ID state order");
                                    if (Length < 2 || Length > 16) throw new ApplicationException("Custom key ID length");
                                    KeyID = Tools.CopyBytesFrom(Data.Data, Ofs, Length);
                                    State = States.HAVE_KEYID;
                                    break;
                                case Types.CUSTOM_KEYNAME:
                                    if (State != States.HAVE_KEYID) throw new ApplicationException("Custom key name state order");
                                    if (Length < 1 || Length > 4) throw new ApplicationException("Custom key name length");
                                    KeyName = Encoding.ASCII.GetString(Tools.CopyBytesFrom(Data.Data, Ofs, Length));
                                    State = States.VALID;
                                    break;
                                case Types.CLEAR_CUSTOM_KEY:
                                    if (State != States.VALID) throw new ApplicationException("Custom key name state order");
                                    // The clear record only resets the state when its bytes equal
                                    // the stored key; a different key makes the block invalid.
                                    // Example: key, ID, name, clear, key ends in HAVE_KEY and the
                                    // constructor throws.
                                    if (!Tools.CompBytes(Key, Tools.CopyBytesFrom(Data.Data, Ofs, 16))) throw new ApplicationException("Wrong key");
                                    State = States.NONE;
                                    break;
                            }
                            Ofs += Length;
                        }
                    }
                    catch (Exception)
                    {
                        // Every exception from the walk, whether an order, length, key or bounds
                        // failure, is folded into INVALID so that the switch below reports it
                        // uniformly.
                        State = States.INVALID;
                    }
                    // Only NONE and VALID are accepted; the exception message carries the state
                    // name, so an incomplete sequence shows as HAVE_KEY or HAVE_KEYID and a broken
                    // one as INVALID.
                    switch (State)
                    {
                        case States.NONE:
                            StateString = "The device contains no security information.";
                            break;
                        case States.VALID:
                            StateString = "The device contains valid security information.";
                            break;
                        default:
                            throw new ApplicationException(String.Format("The device is in an illegal security state ({0})", State.ToString()));
                    }
                }

                /// <summary>
                /// Only the VALID state prints the key ID (hex without spaces) and the quoted name;
                /// the key bytes themselves are never printed, only the word "&lt;programmed&gt;".
                /// </summary>
                public void Log(Logger Log)
                {
                    Log.WriteLine("       Key: {0}", (State==States.VALID) ? "<programmed>" : "<not programmed>");
                    Log.WriteLine("    Key ID: {0}", (State==States.VALID) ? Tools.ConvBytesToHexStringNoSpace(KeyID) : "<not programmed>");
                    Log.WriteLine("  Key Name: {0}", (State==States.VALID) ? '\"' + KeyName + '\"' : "<not programmed>");
                }
            }
        }



        /// <summary>
        /// Splits a device-type integer into an encryption flag (bit 0x40) and a hardware type
        /// (every other bit); the getters then translate the hardware type into text, one case per
        /// enum member and "?" for anything else.
        /// </summary>
        public class DeviceType
        {
            /// <summary>
            /// The same bit is cleared to get HardwareType, so an encrypted and an unencrypted
            /// device of one model map to the same enum member.
            /// </summary>
            public const int EncryptedBitMask = 0x40;

            public enum HardwareTypes
            {
                CORE1 = 0x80,
                CORE2 = 0x84,
                CORE3 = 0x85,
                CORE4 = 0x87,
                MINI1 = 0x81,
                MINI2 = 0x82,
                NANO1 = 0x83,
                NANO2 = 0x86,
                NANO4 = 0x88
            }

            public int DeviceTypeValue;
            public bool Encrypted;
            public HardwareTypes HardwareType;

            public DeviceType(int DeviceTypeValue)
            {
                this.DeviceTypeValue = DeviceTypeValue;
                Encrypted = ((DeviceTypeValue & EncryptedBitMask) != 0);
                // Any value is cast even if no enum member matches it; the getters below then
                // return "?". Example: 0xC4 gives Encrypted true and 0xC4 & ~0x40 = 0x84, which is
                // CORE2.
                HardwareType = (HardwareTypes)(DeviceTypeValue & ~EncryptedBitMask);
            }

            /// <summary>
            /// Several hardware types share a suffix, including the empty one, so the suffix alone
            /// does not identify the hardware type.
            /// </summary>
            public string GetKeyChar()
            {
                switch (HardwareType)
                {
                    case HardwareTypes.CORE1: return "";
                    case HardwareTypes.CORE2: return "L";
                    case HardwareTypes.CORE3: return "C";
                    case HardwareTypes.CORE4: return "N";
                    case HardwareTypes.MINI1: return "";
                    case HardwareTypes.MINI2: return "";
                    case HardwareTypes.NANO1: return "";
                    case HardwareTypes.NANO2: return "L";
                    case HardwareTypes.NANO4: return "N";
                    default: return "?";
                }
            }

            public string GetHardwareString()
            {
                switch (HardwareType)
                {
                    case HardwareTypes.CORE1: return "Core";
                    case HardwareTypes.CORE2: return "Core";
                    case HardwareTypes.CORE3: return "Core";
                    case HardwareTypes.CORE4: return "Core";
                    case HardwareTypes.MINI1: return "Mini";
                    case HardwareTypes.MINI2: return "Mini";
                    case HardwareTypes.NANO1: return "Nano";
                    case HardwareTypes.NANO2: return "Nano";
                    case HardwareTypes.NANO4: return "Nano";
                    default: return "?";
                }
            }

            /// <summary>
            /// Letters match the cases of the static GetHardwareNiceName, which throws for the "?"
            /// returned here.
            /// </summary>
            public string GetHardwareChar()
            {
                switch (HardwareType)
                {
                    case HardwareTypes.CORE1: return "C";
                    case HardwareTypes.CORE2: return "C";
                    case HardwareTypes.CORE3: return "C";
                    case HardwareTypes.CORE4: return "C";
                    case HardwareTypes.MINI1: return "M";
                    case HardwareTypes.MINI2: return "M";
                    case HardwareTypes.NANO1: return "N";
                    case HardwareTypes.NANO2: return "N";
                    case HardwareTypes.NANO4: return "N";
                    default: return "?";
                }
            }

            /// <summary>
            /// Combines the fixed prefix, key suffix, family name and an encryption note; for 0xC4
            /// the suffix is "L", the family "Core", and ", Custom Security On" is appended.
            /// </summary>
            public string GetDeviceTypeString()
            {
                return "TWN4" + GetKeyChar() + " " + GetHardwareString() + (Encrypted ? ", Custom Security On" : "");
            }
        }



        /// <summary>
        /// Loads an image file and pairs its segments: each "flashinfo" segment with the "code"
        /// segment right after it and an optional "eeprom" segment after that, and each "appinfo"
        /// segment with the "appcode" segment right after it. The constructor then requires one
        /// branch version across all parts, at least one part, at most one app, and one key ID and
        /// name across all encrypted parts.
        /// </summary>
        public class FlashImage
        {
            public int SoftMajor;
            public int SoftMinor;
            public Firmware[] Firmwares;
            public App[] Apps;
            public Segment FileInfo;
            public byte[] KeyID;
            public string KeyName;
            /// <summary>
            /// Holds the first non-negative branch version seen across firmwares then apps, or -1
            /// when none has one.
            /// </summary>
            public int BranchVersion;
            public int MinBranchVersion;

            public FlashImage(string FileName)
            {
                Image Img = new Image();
                Img.Load(FileName);
                FileInfo = Img.FileInfo;

                // Segment order in the file carries the pairing, so an info segment's code segment
                // is always found by index plus one.
                List<int> FirmwareIndexes = Img.Segments.FindIndexes("flashinfo");
                Firmwares = new Firmware[FirmwareIndexes.Count];
                for (int i = 0; i < Firmwares.Length; i++)
                {
                    Segment InfoSegment = Img.Segments[FirmwareIndexes[i]];
                    int CodeIndex = FirmwareIndexes[i] + 1;
                    // The number in each "Illegal file structure" message identifies which check
                    // failed.
                    if (CodeIndex >= Img.Segments.Count) throw new ApplicationException("Illegal file structure 492");
                    Segment CodeSegment = Img.Segments[CodeIndex];
                    if (CodeSegment.Name != "code") throw new ApplicationException("Illegal file structure 493");
                    int EEPROMIndex = FirmwareIndexes[i] + 2;
                    // The eeprom segment is optional and only taken when it sits directly after
                    // the code segment; otherwise null is passed.
                    Segment EEPROMSegment = (EEPROMIndex < Img.Segments.Count && Img.Segments[EEPROMIndex].Name == "eeprom") ? Img.Segments[EEPROMIndex] : null;
                    Firmwares[i] = new Firmware(InfoSegment, CodeSegment, EEPROMSegment);
                }

                List<int> AppIndexes = Img.Segments.FindIndexes("appinfo");
                Apps = new App[AppIndexes.Count];
                for (int i = 0; i < Apps.Length; i++)
                {
                    Segment InfoSegment = Img.Segments[AppIndexes[i]];
                    int CodeIndex = AppIndexes[i] + 1;
                    if (CodeIndex >= Img.Segments.Count) throw new ApplicationException("Illegal file structure 495");
                    Segment CodeSegment = Img.Segments[CodeIndex];
                    if (CodeSegment.Name != "appcode") throw new ApplicationException("Illegal file structure 496");
                    Apps[i] = new App(InfoSegment, CodeSegment);
                }

                // A part with no branch version (-1) before any versioned part leaves the value
                // negative so the next part sets it; once set, a later -1 or any other differing
                // value throws. Versions -1 then 5 give 5, while 5 then -1 throws.
                BranchVersion = -1;
                for (int i = 0; i < Firmwares.Length; i++)
                {
                    Firmware FirmwareItem = Firmwares[i];
                    if (BranchVersion < 0) BranchVersion = FirmwareItem.BranchVersion;
                    else if (BranchVersion != FirmwareItem.BranchVersion) throw new ApplicationException("Inconsistant branch version (firmware)");
                }
                for (int i = 0; i < Apps.Length; i++)
                {
                    App AppItem = Apps[i];
                    if (BranchVersion < 0) BranchVersion = AppItem.BranchVersion;
                    else if (BranchVersion != AppItem.BranchVersion) throw new ApplicationException("Inconsistant branch version (app)");
                }

                // An image with only an app or only firmware is accepted; one with neither is
                // rejected here.
                if (Firmwares.Length == 0 && Apps.Length == 0) throw new ApplicationException("No programming information was found");
                if (Apps.Length > 1) throw new ApplicationException("Found more than one App in the image");

                // A firmware must have both key ID and key name or neither; an app must have key
                // ID, key name and IV together or none of them. Firmware IV is not part of its
                // check because the Firmware constructor reads an IV for every firmware.
                List<byte[]> KeyIDs = new List<byte[]>();
                List<string> KeyNames = new List<string>();
                foreach (Firmware FirmwareItem in Firmwares)
                {
                    if (FirmwareItem.KeyID != null && FirmwareItem.KeyName != null)
                    {
                        KeyIDs.Add(FirmwareItem.KeyID);
                        KeyNames.Add(FirmwareItem.KeyName);
                    }
                    else if (FirmwareItem.KeyID != null || FirmwareItem.KeyName != null)
                    {
                        throw new ApplicationException("Illegal file structure 497");
                    }
                }
                foreach (App AppItem in Apps)
                {
                    if (AppItem.KeyID != null && AppItem.KeyName != null && AppItem.IV != null)
                    {
                        KeyIDs.Add(AppItem.KeyID);
                        KeyNames.Add(AppItem.KeyName);
                    }
                    else if (AppItem.KeyID != null || AppItem.KeyName != null || AppItem.IV != null)
                    {
                        throw new ApplicationException("Illegal file structure 498");
                    }
                }

                // Every collected key ID and name must equal the first one; with no encrypted part
                // both stay null.
                if (KeyIDs.Count > 0)
                {
                    KeyID = KeyIDs[0];
                    KeyName = KeyNames[0];
                    for (int i = 1; i < KeyIDs.Count; i++)
                    {
                        if (!Tools.CompBytes(KeyIDs[i], KeyID)) throw new ApplicationException("Illegal file structure 499");
                        if (KeyNames[i] != KeyName) throw new ApplicationException("Illegal file structure 500");
                    }
                }
                else
                {
                    KeyID = null;
                    KeyName = null;
                }
            }


            /// <summary>
            /// Reads its metadata from numbered values of the info segment: 0 to 2 the content
            /// version triple, 16 the device type, 32/33 and 34/35 two-byte versions, 256 the
            /// description, 512 an 8-byte IV, and for encrypted content 768 the key name and 784
            /// the key ID.
            /// </summary>
            public class Firmware
            {
                public Segment Info;
                public Segment Code;
                public Segment EEPROM;

                public int ContentVersion;
                public int ContentSoftMajor;
                public int ContentSoftMinor;
                public DeviceType ImageType;
                public int BranchVersion;
                public int MinBranchVersion;
                public string Description;
                public bool CustomEncrypted;
                public byte[] IV;
                public byte[] KeyID;
                public string KeyName;

                public Firmware(Segment Info, Segment Code, Segment EEPROM)
                {
                    this.Info = Info;
                    this.Code = Code;
                    this.EEPROM = EEPROM;

                    ContentVersion = (int)Info.GetValue(0);
                    ContentSoftMajor = (int)Info.GetValue(1);
                    ContentSoftMinor = (int)Info.GetValue(2);
                    // Because && binds tighter than ||, this accepts content version 3 or 11
                    // together with soft version exactly 1.0 and rejects everything else.
                    if (ContentVersion != 3 && ContentVersion != 11 || ContentSoftMajor != 1 || ContentSoftMinor != 0) throw new ApplicationException("Unable to handle this file version");
                    ImageType = new DeviceType((int)Info.GetValue(16));
                    BranchVersion = -1;
                    if (Info.ValueExists(32))
                    {
                        if (!Info.ValueExists(33)) throw new ApplicationException("Image contains invalid branch version");
                        // The two values are combined high byte first, so values 0x01 and 0x02
                        // give 258; a first value without a second is rejected rather than read as
                        // partial.
                        BranchVersion = (int)Info.GetValue(32) * 256 + (int)Info.GetValue(33);
                    }
                    MinBranchVersion = -1;
                    if (Info.ValueExists(34))
                    {
                        if (!Info.ValueExists(35)) throw new ApplicationException("Image contains invalid minimum branch version");
                        MinBranchVersion = (int)Info.GetValue(34) * 256 + (int)Info.GetValue(35);
                    }
                    Description = Info.GetString(256);
                    IV = Info.GetBytes(512, 8);
                    // Content version 11 marks custom-encrypted firmware; its key name must be 1
                    // to 4 characters and its key ID at least 2 bytes, the same lower limits that
                    // CustomKeyInfo applies on the device side.
                    CustomEncrypted = ContentVersion == 11;
                    if (CustomEncrypted)
                    {
                        KeyName = Info.GetString(768);
                        if (KeyName.Length < 1 || KeyName.Length > 4) throw new ApplicationException("Image contains invalid key name");
                        KeyID = Info.GetBytesOpt(784, 16);
                        if (KeyID == null || KeyID.Length < 2) throw new ApplicationException("Image contains invalid key ID");
                    }
                }

                /// <summary>
                /// A firmware fits a device only if the encryption flags are equal, the key IDs
                /// match for custom-encrypted content, and the hardware types pass the table below.
                /// </summary>
                public bool IsCompatible(DeviceType DeviceType, byte[] DeviceKeyID)
                {
                    if (DeviceType.Encrypted != ImageType.Encrypted) return false;
                    if (CustomEncrypted)
                    {
                        // Comparison runs over the shorter of the two IDs, so an image ID that is
                        // a prefix of the device ID matches: image {0xA1, 0xB2} against device
                        // {0xA1, 0xB2, 0xC3} compares 2 bytes and passes.
                        int Len = Math.Min(KeyID.Length, DeviceKeyID.Length);
                        if (!Tools.CompBytes(KeyID, 0, DeviceKeyID, 0, Len)) return false;
                    }
                    // Hardware types must be equal, with one exception: a MINI1 device also
                    // accepts a MINI2 image.
                    if (!((DeviceType.HardwareType == DeviceType.HardwareTypes.CORE1 && ImageType.HardwareType == DeviceType.HardwareTypes.CORE1) ||
                       (DeviceType.HardwareType == DeviceType.HardwareTypes.CORE2 && ImageType.HardwareType == DeviceType.HardwareTypes.CORE2) ||
                       (DeviceType.HardwareType == DeviceType.HardwareTypes.CORE3 && ImageType.HardwareType == DeviceType.HardwareTypes.CORE3) ||
                       (DeviceType.HardwareType == DeviceType.HardwareTypes.CORE4 && ImageType.HardwareType == DeviceType.HardwareTypes.CORE4) ||
                       (DeviceType.HardwareType == DeviceType.HardwareTypes.MINI1 && ImageType.HardwareType == DeviceType.HardwareTypes.MINI1) ||
                       (DeviceType.HardwareType == DeviceType.HardwareTypes.MINI1 && ImageType.HardwareType == DeviceType.HardwareTypes.MINI2) ||
                       (DeviceType.HardwareType == DeviceType.HardwareTypes.MINI2 && ImageType.HardwareType == DeviceType.HardwareTypes.MINI2) ||
                       (DeviceType.HardwareType == DeviceType.HardwareTypes.NANO1 && ImageType.HardwareType == DeviceType.HardwareTypes.NANO1) ||
                       (DeviceType.HardwareType == DeviceType.HardwareTypes.NANO2 && ImageType.HardwareType == DeviceType.HardwareTypes.NANO2) ||
                       (DeviceType.HardwareType == DeviceType.HardwareTypes.NANO4 && ImageType.HardwareType == DeviceType.HardwareTypes.NANO4)))
                        return false;
                    return true;
                }
            }

            /// <summary>
            /// Same layout as Firmware but for application code: content version 1 or 9 with soft
            /// version 1.0, and the IV, key name and key ID are read only for encrypted content
            /// (version 9), so IV is null for a plain app.
            /// </summary>
            public class App
            {
                public Segment Info;
                public Segment Code;

                public int ContentVersion;
                public int ContentSoftMajor;
                public int ContentSoftMinor;
                public DeviceType ImageType;
                public int BranchVersion;
                public string Description;
                public bool CustomEncrypted;
                public byte[] IV;
                public byte[] KeyID;
                public string KeyName;

                public App(Segment Info, Segment Code)
                {
                    this.Info = Info;
                    this.Code = Code;

                    ContentVersion = (int)Info.GetValue(0);
                    ContentSoftMajor = (int)Info.GetValue(1);
                    ContentSoftMinor = (int)Info.GetValue(2);
                    if (ContentVersion != 1 && ContentVersion != 9 || ContentSoftMajor != 1 || ContentSoftMinor != 0) throw new ApplicationException("Unable to handle this file version");
                    ImageType = new DeviceType((int)Info.GetValue(16));
                    BranchVersion = -1;
                    if (Info.ValueExists(32))
                    {
                        if (!Info.ValueExists(33)) throw new ApplicationException("Image contains invalid branch version");
                        BranchVersion = (int)Info.GetValue(32) * 256 + (int)Info.GetValue(33);
                    }
                    Description = Info.GetString(256);
                    CustomEncrypted = ContentVersion == 9;
                    if (CustomEncrypted)
                    {
                        IV = Info.GetBytes(512, 8);
                        KeyName = Info.GetString(768);
                        if (KeyName.Length < 1 || KeyName.Length > 4) throw new ApplicationException("Image contains invalid key name");
                        KeyID = Info.GetBytesOpt(784, 16);
                        if (KeyID == null || KeyID.Length < 2) throw new ApplicationException("Image contains invalid key ID");
                    }
                }

                /// <summary>
                /// Encryption flag and key ID are checked exactly as in Firmware.IsCompatible.
                /// </summary>
                public bool IsCompatible(DeviceType DeviceType, byte[] DeviceKeyID)
                {
                    if (DeviceType.Encrypted != ImageType.Encrypted) return false;
                    if (CustomEncrypted)
                    {
                        int Len = Math.Min(KeyID.Length, DeviceKeyID.Length);
                        if (!Tools.CompBytes(KeyID, 0, DeviceKeyID, 0, Len)) return false;
                    }
                    // Hardware acceptance depends only on the image: an app image fits only when
                    // its own hardware type is CORE1, whatever hardware the device reports.
                    return ImageType.HardwareType == DeviceType.HardwareTypes.CORE1;
                }
            }

        }



        /// <summary>
        /// Both constructors create a fresh Logger; only the first binds a real port.
        /// </summary>
        public TWN4(string PortName) { Log = new Logger(); this.PortName = PortName; }
        public TWN4() { Log = new Logger(); PortName = "<none>"; }



        /// <summary>
        /// Puts the device into its boot loader. For "USB" it returns at once if a boot loader
        /// connection is already present, otherwise probes the connection classes in fixed order
        /// and uses the first one found; any other port name uses a serial connection. The chosen
        /// connection is opened, given 50 ms, sent the boot loader command, given 100 ms and
        /// closed.
        /// </summary>
        public void StartBootloader()
        {
            Connection Conn = null;
            if (PortName == "USB")
            {
                Log.Write("Detecting USB device: ");
                if (BootloaderConnection.DeviceThere()) { Log.WriteLine("Boot loader is already running."); return; }
                if (KeyboardConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB HID keyboard emulator.");
                    Conn = new KeyboardConnection();
                }
                else if (KeyboardNTWareConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB HID NT-ware keyboard emulator.");
                    Conn = new KeyboardNTWareConnection();
                }
                else if (SolrenoConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB HID Solreno device.");
                    Conn = new SolrenoConnection();
                }
                else if (CCIDHIDConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB CCID+HID device.");
                    Conn = new CCIDHIDConnection();
                }
                else if (NuanceReportConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB HID Nuance/Safecom device.");
                    Conn = new NuanceReportConnection();
                }
                else if (CDCConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB CDC device.");
                    Conn = new CDCConnection();
                }
                else if (CCIDCDCConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB CCID+CDC device.");
                    Conn = new CCIDCDCConnection();
                }
                else if (USBToshibaConnection.DeviceThere())
                {
                    Log.WriteLine("Found Toshiba device.");
                    Conn = new USBToshibaConnection();
                }
                else if (CCIDConnection.DeviceThere())
                {
                    Log.WriteLine("Found CCID device.");
                    Conn = new CCIDConnection();
                }
                else if (VelraBexConnection.DeviceThere())
                {
                    // This probe is handled by launching an external program instead of sending a
                    // command; Process.Start returns without waiting, so "OK" only means the
                    // program was started.
                    Log.WriteLine("Found VelraBex device.");
                    Log.Write("Starting boot loader: ");
                    System.Diagnostics.Process p = new System.Diagnostics.Process();
                    System.Diagnostics.ProcessStartInfo i = new System.Diagnostics.ProcessStartInfo();
                    i.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    // The path is relative, so it resolves against the process working directory.
                    i.FileName = "driver\\velrabex\\twn4micardboot.exe";
                    i.Arguments = null;
                    p.StartInfo = i;
                    p.Start();
                    Log.WriteLine("OK");
                    return;
                }
                else if (DallatixReportConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB Reports device.");
                    Conn = new DallatixReportConnection();
                }
            }
            else
            {
                Conn = new RS232Connection(PortName);
            }
            // Can only be null on the USB path when no probe matched.
            if (Conn == null) throw new ApplicationException("No device found.");
            // Routes connection-level messages into this instance's logger.
            Conn.Log.AddLogger(Log);
            try
            {
                Log.Write("Starting boot loader: ");
                Conn.Open();
                System.Threading.Thread.Sleep(50);
                Conn.StartBootloader();
                System.Threading.Thread.Sleep(100);
                Conn.Close();
                Log.WriteLine("OK");
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Closing here releases the connection even when opening or the command throws.
                Conn.Close();
            }
        }



        /// <summary>
        /// Sets the carriage-return line terminator and a 2000 ms read timeout before opening,
        /// sends the version request after a 50 ms pause, and returns the first line read; Close
        /// runs in finally whether the read returns or throws.
        /// </summary>
        private string ReadSerialResponse(SerialConnection Conn)
        {
            try
            {
                Conn.NewLine = "\r";
                Conn.ReadTimeout = 2000;
                Conn.Open();
                System.Threading.Thread.Sleep(50);
                Conn.AskVersion();
                return Conn.ReadLine();
            }
            finally
            {
                Conn.Close();
            }
        }



        /// <summary>
        /// Detects the connected device the same way as StartBootloader, with a partly different
        /// probe order and set, and reads its version text through the method that the found
        /// connection type supports. The result is null when no device is found and also in the
        /// branches that only detect or only send, so callers must handle null.
        /// </summary>
        public string AskVersion()
        {
            string VersionString = null;
            if (PortName == "USB")
            {
                Log.Write("Detecting USB device: ");
                if (KeyboardConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB HID keyboard emulator.");
                    KeyboardConnection Conn = new KeyboardConnection();
                    Conn.Open();
                    System.Threading.Thread.Sleep(50);
                    Conn.AskVersion();
                    System.Threading.Thread.Sleep(50);
                    Conn.Close();
                }
                else if (SolrenoConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB HID Solreno device.");
                    SolrenoConnection Conn = new SolrenoConnection();
                    Conn.Open();
                    System.Threading.Thread.Sleep(50);
                    Conn.AskVersion();
                    // Polls up to 20 reports, 100 ms apart, and uses the first one received: byte
                    // 1 holds the expected text length and the text starts at byte 2 and ends at
                    // the first zero byte or the end of the report. A length mismatch is only
                    // logged.
                    for (int i = 0; i < 20; ++i)
                    {
                        byte[] Reply = Conn.ReadReport();
                        if (Reply != null)
                        {
                            // Example: a report whose byte 1 is 4 followed by "1.23" and a zero
                            // yields NullPos 4, which matches, so the result is "1.23".
                            int ExpectedLen = Reply[1];
                            Reply = Tools.CopyBytesFrom(Reply, 2);
                            int NullPos = Tools.FindByte(Reply, 0);
                            if (NullPos < 0) NullPos = Reply.Length;
                            if (NullPos != ExpectedLen) Log.WriteLine("Warning: Mismatch in length of version!");
                            Reply = Tools.CopyBytesFrom(Reply, 0, NullPos);
                            VersionString = Encoding.ASCII.GetString(Reply);
                            break;
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                    Conn.Close();
                }
                else if (CCIDHIDConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB CCID+HID device.");
                    CCIDHIDConnection Conn = new CCIDHIDConnection();
                }
                else if (CCIDKBDConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB CCID+KBD device.");
                    CCIDKBDConnection Conn = new CCIDKBDConnection();
                }
                else if (NuanceReportConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB HID Nuance/Safecom device.");
                    NuanceReportConnection Conn = new NuanceReportConnection();
                    Conn.Open();
                    System.Threading.Thread.Sleep(50);
                    Conn.AskVersion();
                    VersionString = "";
                    // Unlike the previous branch, this waits before each read, takes the length
                    // from byte 3 and text from byte 4, and appends fragments until a carriage
                    // return appears, so the returned text keeps that carriage return; after 20
                    // reports without one, whatever has been gathered, possibly "", is returned.
                    for (int i=0; i<20; i++)
                    {
                        System.Threading.Thread.Sleep(100);
                        byte[] Reply = Conn.ReadReport();
                        if (Reply != null)
                        {
                            int ExpectedLen = Reply[3];
                            Reply = Tools.CopyBytesFrom(Reply, 4);
                            int NullPos = Tools.FindByte(Reply, 0);
                            if (NullPos < 0) NullPos = Reply.Length;
                            if (NullPos != ExpectedLen) Log.WriteLine("Warning: Mismatch in length of version!");
                            Reply = Tools.CopyBytesFrom(Reply, 0, NullPos);
                            VersionString += Encoding.ASCII.GetString(Reply);
                            if (VersionString.Contains("\r")) break;
                        }
                    }
                    Conn.Close();
                }
                else if (CDCConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB CDC device.");
                    CDCConnection Conn = new CDCConnection();
                    VersionString = ReadSerialResponse(Conn);
                }
                else if (CCIDCDCConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB CCID+CDC device.");
                    CCIDCDCConnection Conn = new CCIDCDCConnection();
                    VersionString = ReadSerialResponse(Conn);
                }
                else if (CCIDConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB CCID device.");
                    CCIDConnection Conn = new CCIDConnection();
                    Conn.Open();
                    // This connection type has a dedicated version-read call instead of a request
                    // followed by a line read.
                    VersionString = Conn.ReadVersion();
                }
                else if (USBToshibaConnection.DeviceThere())
                {
                    Log.WriteLine("Found Toshiba device.");
                    USBToshibaConnection Conn = new USBToshibaConnection();
                    VersionString = ReadSerialResponse(Conn);
                }
                else if (DallatixReportConnection.DeviceThere())
                {
                    Log.WriteLine("Found USB Reports device.");
                    DallatixReportConnection Conn = new DallatixReportConnection();
                }
                else
                {
                    Log.WriteLine("No device found.");
                }
            }
            else
            {
                RS232Connection Conn = new RS232Connection(PortName);
                VersionString = ReadSerialResponse(Conn);
            }
            return VersionString;
        }



        /// <summary>
        /// Prints the boot loader version with its key suffix appended (for example "V" + version +
        /// "L") and the device-type text, then the firmware line. When ExpectedBootLoader is given
        /// it must equal that version-plus-suffix string exactly, or the mismatch is logged and
        /// ApplicationException is thrown before the firmware line.
        /// </summary>
        public void ShowDeviceInfo(Programmer.ReadVersionResult BootVersion, string FirmwarePrompt, Programmer.ReadFirmwareInfoResult FirmwareInfo, string ExpectedBootLoader)
        {
            if (BootVersion != null)
            {
                string BootVersionString = BootVersion.GetVersionString() + BootVersion.DeviceType.GetKeyChar();
                string HardwareString = BootVersion.DeviceType.GetDeviceTypeString();
                Log.Write("Bootloader: V{0} ({1})", BootVersionString, HardwareString);
                if (ExpectedBootLoader != null)
                {
                    if (ExpectedBootLoader != BootVersionString)
                    {
                        Log.WriteLine(" -> This version does not match expected version, which is V{0}!", ExpectedBootLoader);
                        throw new ApplicationException("Wrong bootloader detected");
                    }
                    Log.WriteLine(" -> Verified and OK");
                }
                else
                {
                    Log.WriteLine("");
                }
            }
            Log.Write(FirmwarePrompt + ": ");
            // A null FirmwareInfo is the case in which no firmware is installed; otherwise type,
            // version and branch are printed separated by commas.
            if (FirmwareInfo == null)
            {
                Log.WriteLine("No firmware installed");
            }
            else
            {
                Log.Write(FirmwareInfo.GetDeviceTypeString());
                Log.Write(", ");
                Log.Write("V" + FirmwareInfo.GetVersionString());
                Log.Write(", ");
                Log.Write(FirmwareInfo.GetBranchString());
                Log.WriteLine();
            }
        }



        /// <summary>
        /// Prints firmware and app sizes and their share of capacity. Firmware capacity 1024 *
        /// (FlashSize*64 - 128) equals MaxCodeSize in ProgramFirmware; with FlashSize 8 that is
        /// 393216 bytes, so 196608 bytes of code print as "192 kBytes (50%)". The app capacity is a
        /// fixed 64 KB; sizes under 5 KB print in bytes, and percentages are truncated by integer
        /// division.
        /// </summary>
        private void ShowImageInfo(Programmer.ReadVersionResult BootVersion, int CodeSize, int AppSize)
        {
            int FlashSizeBytes = BootVersion.FlashSize * 65536;
            int BootloaderSizeBytes = 1024 * (BootVersion.FlashSize * 64 - 128);
            int AppSizeBytes = 1024 * 64;
            Log.Write("New firmware occupies ");
            if (CodeSize >= 5 * 1024)
            {
                Log.Write((CodeSize / 1024).ToString() + " kBytes");
            }
            else
            {
                Log.Write(CodeSize.ToString() + " Bytes");
            }
            Log.Write(" (" + (CodeSize * 100 / BootloaderSizeBytes).ToString() + "%), App ");
            if (AppSize >= 5 * 1024)
            {
                Log.Write((AppSize / 1024).ToString() + " kBytes");
            }
            else
            {
                Log.Write(AppSize.ToString() + " Bytes");
            }
            Log.WriteLine(" (" + (AppSize * 100 / AppSizeBytes).ToString() + "%)");
        }



        /// <summary>
        /// Progress state shared by BeginProgress and AdvanceProgress; Size is the total count of
        /// units and Pos the count done so far.
        /// </summary>
        private int Size;
        private int Pos;

        /// <summary>
        /// Must run before AdvanceProgress, because AdvanceProgress divides by the Size set here
        /// and a zero Size would divide by zero.
        /// </summary>
        public void BeginProgress(int Size)
        {
            this.Size = Size;
            Pos = 0;
            Log.Write("  0% ");
        }

        /// <summary>
        /// Prints the cumulative percentage padded to three characters; with Size 300 and steps
        /// 128, 128, 44 the output is " 42%", " 85%", "100%" because of integer division.
        /// </summary>
        public void AdvanceProgress(int Step)
        {
            Pos += Step;
            Log.Write("" + (Pos * 100 / Size).ToString().PadLeft(3) + "% ");
        }

        /// <summary>
        /// Every block must start on an 8-byte boundary and hold a nonzero multiple of 8 bytes; the
        /// result is the sum of block lengths, so blocks of 24 bytes at 0x1000 and 16 bytes at
        /// 0x2008 give 40. A segment with no blocks gives 0.
        /// </summary>
        public static int CalcSegmentSize(Segment s)
        {
            int Size = 0;
            for (int i = 0; i < s.Blocks.Count; i++)
            {
                Block b = s.Blocks[i];
                if ((b.StartAddress % 8) != 0) throw new ApplicationException("Invalid image");
                if ((b.Data.Count % 8) != 0) throw new ApplicationException("Invalid image");
                if ((b.Data.Count / 8) == 0) throw new ApplicationException("Invalid image");
                Size += b.Data.Count;
            }
            return Size;
        }

        /// <summary>
        /// Erases with the fixed mask 0x0E, which sets bits 1 to 3 and none of the bits
        /// ProgramFirmware uses (bit 4 for the app, bits 5 to 11 for firmware).
        /// </summary>
        public void ResetFileSystem(Programmer Prog)
        {
            Log.Write("Resetting File System: ");
            uint EraseMask = 0x0E;
            Prog.FlashErase(EraseMask);
            Log.WriteLine("OK");
        }

        /// <summary>
        /// Writes a segment block by block in commands of at most 1024 bytes, each carrying an
        /// opcode (WR_MEM when Crypted, otherwise WR_APP), the 32-bit target address and the data;
        /// progress counts 8-byte units. A 2600-byte block is sent as 1024, 1024 and 552 bytes,
        /// which is 128 + 128 + 69 = 325 units.
        /// </summary>
        private void ProgSegment(Programmer Prog, Segment s, bool Crypted)
        {
            BeginProgress(CalcSegmentSize(s) / 8);
            for (int i = 0; i < s.Blocks.Count; i++)
            {
                Block b = s.Blocks[i];
                const int MaxBlockSize = 1024;
                for (int j = 0; j < b.Data.Count; j += MaxBlockSize)
                {
                    List<byte> CommandData = new List<byte>();
                    ByteListWriter Wr = new ByteListWriter(CommandData);
                    int Blocks;
                    int Bytes;
                    Wr.WriteByte(Crypted ? Programmer.WR_MEM : Programmer.WR_APP, "");
                    Wr.WriteUInt((uint)(b.StartAddress + j), "");
                    Blocks = (b.Data.Count - j) / 8;
                    // The 128-unit cap equals the 1024-byte stride of the loop, so consecutive
                    // commands never overlap or leave gaps.
                    if (Blocks > 128) Blocks = 128;
                    Bytes = Blocks*8;
                    // Gaps in the segment's address range are requested with 0xFF as the default
                    // fill.
                    Wr.WriteBytes(s.GetBytesDefault((uint)(b.StartAddress + j), Bytes, 0xFF), "");
                    // Each command waits for the device response, with 5000 passed as the timeout,
                    // before the next chunk is built.
                    Prog.WriteCommandReadResponse(Tools.CopyBytesFrom(CommandData), 0x01, 5000);
                    AdvanceProgress(Blocks);
                }
            }
        }



        /// <summary>
        /// Eight bytes, the same unit that CalcSegmentSize checks and ProgSegment counts in.
        /// </summary>
        private const int CryptBlockSize = 8;

        /// <summary>
        /// Tries up to 12 times to open the programmer and read its version, closing it after each
        /// failure and waiting 500 ms before the next try; the twelfth failure is rethrown without
        /// a further wait, so the waits add up to 5.5 s.
        /// </summary>
        public void Connect(Programmer Prog)
        {
            int TriesLeft = 12;
            Log.Write("Connecting");
            for (; ; )
            {
                --TriesLeft;
                try
                {
                    Log.Write(".");
                    Prog.Open();
                    Prog.ReadVersion();
                    Log.WriteLine(" OK");
                    return;
                }
                catch (Exception ex)
                {
                    Prog.Close();
                    if (TriesLeft == 0) throw ex;
                }
                System.Threading.Thread.Sleep(500);
            }
        }



        /// <summary>
        /// Picks the USB boot loader programmer or the serial one from PortName, connects, prints
        /// boot loader and firmware info without checking an expected version, and closes the
        /// programmer on both success and failure.
        /// </summary>
        public void Test()
        {
            Programmer Prog;
            if (PortName == "USB") Prog = new USBProgrammer(new BootloaderConnection());
            else Prog = new RS232Programmer(new RS232Connection(PortName));
            try
            {
                Connect(Prog);
                ShowDeviceInfo(Prog.ReadVersion(), "Firmware", Prog.ReadFirmwareInfo(), null);
                Prog.Close();
            }
            catch (Exception ex)
            {
                Prog.Close();
                throw ex;
            }
        }



        /// <summary>
        /// Requires an open programmer and the version result from that same device. Steps run in a
        /// fixed order: read the device key ID when the device is encrypted, pick the first
        /// compatible firmware and app, reject incompatible images, then erase and write firmware
        /// before the app.
        /// </summary>
        public void ProgramFirmware(Programmer Prog, FlashImage Img, Programmer.ReadVersionResult BootVersion)
        {
            Log.WriteLine("Checksum of image: {0}", (Img.FileInfo != null) ? "OK" : "(No checksum found)");
            Log.Write("Check compatibility: ");
            byte[] DeviceKeyID;
            DeviceKeyID = null;
            // Only an encrypted device has its info block read; an incomplete or broken key
            // sequence throws inside CustomKeyInfo, and a block with no key (NONE) is rejected by
            // the check that follows.
            if (BootVersion.DeviceType.Encrypted)
            {
                InfoFlash.CustomKeyInfo KeyInfo;
                KeyInfo = new InfoFlash.CustomKeyInfo(new InfoFlash(Prog.ReadInfoBlock(0, 0x100)));
                if (KeyInfo.State != InfoFlash.CustomKeyInfo.States.VALID) throw new ApplicationException("Inconsistent custom key on TWN4");
                DeviceKeyID = KeyInfo.KeyID;
            }
            int CodeSize = 0;
            FlashImage.Firmware Firmware = null;
            int i;
            // The first compatible firmware wins, and its code segment must consist of exactly one
            // block.
            for (i = 0; i < Img.Firmwares.Length; i++)
            {
                if (Img.Firmwares[i].IsCompatible(BootVersion.DeviceType, DeviceKeyID))
                {
                    Firmware = Img.Firmwares[i];
                    if (Firmware.Code.Blocks.Count != 1) throw new ApplicationException("Unexpected number of blocks (" + Firmware.Code.Blocks.Count.ToString() + ") in segment code");
                    CodeSize = CalcSegmentSize(Firmware.Code);
                    break;
                }
            }
            // An image without firmware (app only) passes; an image with firmware that matches
            // none of the device's properties is rejected.
            if (Img.Firmwares.Length >= 1 && Firmware == null)
            {
                throw new ApplicationException(Log.NewLine + Log.NewLine +
                "  The provided firmware image is not compatible" + Log.NewLine +
                "  with the connected TWN4. Please double check," + Log.NewLine +
                "  if the firmware image was created for the connected" + Log.NewLine +
                "  device.");
            }
            int AppSize = 0;
            FlashImage.App App = null;
            for (i = 0; i < Img.Apps.Length; i++)
            {
                if (Img.Apps[i].IsCompatible(BootVersion.DeviceType, DeviceKeyID))
                {
                    App = Img.Apps[i];
                    if (App.Code.Blocks.Count != 1) throw new ApplicationException("Unexpected number of blocks (" + App.Code.Blocks.Count.ToString() + ") in segment appcode");
                    AppSize = CalcSegmentSize(App.Code);
                    break;
                }
            }
            if (Img.Apps.Length >= 1 && App == null)
            {
                throw new ApplicationException("App is not compatible!");
            }
            Log.WriteLine("OK");
            // CodeSize stays 0 unless a firmware was selected, so Firmware is non-null inside this
            // block.
            if (CodeSize > 0)
            {
                Log.Write("Programming Firmware: ");
                // Same capacity as in ShowImageInfo; with FlashSize 8 the limit is 8*64*1024 -
                // 128*1024 = 393216 bytes.
                int MaxCodeSize = BootVersion.FlashSize * 64 * 1024 - 128 * 1024;
                if (CodeSize > MaxCodeSize) throw new ApplicationException("Size of firmware exceeds available space in flash");
                uint EraseMask = 0;
                // One mask bit per started 128 KB of code, starting at bit 5; a 200000-byte image
                // sets bits 5 and 6, giving mask 0x60.
                if (CodeSize > 0 * 128 * 1024) EraseMask |= (1 << 5);
                if (CodeSize > 1 * 128 * 1024) EraseMask |= (1 << 6);
                if (CodeSize > 2 * 128 * 1024) EraseMask |= (1 << 7);
                if (CodeSize > 3 * 128 * 1024) EraseMask |= (1 << 8);
                if (CodeSize > 4 * 128 * 1024) EraseMask |= (1 << 9);
                if (CodeSize > 5 * 128 * 1024) EraseMask |= (1 << 10);
                if (CodeSize > 6 * 128 * 1024) EraseMask |= (1 << 11);
                Prog.FlashErase(EraseMask);
                // The encryption context is set from the firmware IV before the data is written,
                // and firmware data is always sent with the WR_MEM opcode.
                Prog.CryptInit(Firmware.IV);
                ProgSegment(Prog, Firmware.Code, true);
                Log.WriteLine("");
            }
            // AppSize stays 0 unless an app was selected, so App is non-null inside this block.
            if (AppSize > 0)
            {
                Log.Write("Programming App: ");
                Prog.FlashErase(1 << 4);
                // Only an encrypted app has an IV; a plain app is written without CryptInit and
                // always with the WR_APP opcode.
                if (App.IV != null) Prog.CryptInit(App.IV);
                ProgSegment(Prog, App.Code, false);
                Log.WriteLine("");
            }
        }
    }
}
