using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;


namespace Dallatix
{	
	
/// <summary>
/// Client for a Simple Protocol (SP) enabled device (e.g. a TWN4 MULTI HF), offering all API functions defined by <see cref="SPAPI"/>. 
/// </summary>
public class SimpleProtocol
{
	#region API number defines
	private const int API_SYS					=  0;
	private const int API_IO					=  1;
	private const int API_MEM					=  2;
	private const int API_CONV					=  3;
	private const int API_PERIPH				=  4;
	private const int API_RF					=  5;
	
	private const int API_TILF					=  6;
	private const int API_HITAG1S				=  7;
	private const int API_HITAG2				=  8;
	private const int API_SM4X00				=  9;
	private const int API_I2C					= 10;
	private const int API_MIFARECLASSIC			= 11;
	private const int API_MIFAREULTRALIGHT		= 12;
	private const int API_ISO15693				= 13;
	private const int API_CRYPTO				= 14;
	private const int API_DESFIRE				= 15;
	private const int API_ISO7816				= 16;
	private const int API_ICLASS				= 17;
	private const int API_ISO14443				= 18;
	private const int API_LF					= 19;
	private const int API_HF					= 20;
	private const int API_AT55					= 21;
	private const int API_NFCIP					= 22;
	private const int API_NFCLLCP				= 23;
	private const int API_NFCSNEP				= 24;
	private const int API_EM4150				= 25;
	private const int API_FILESYS				= 26;
	private const int API_MIFAREPLUS			= 27;
	private const int API_ADC					= 28;
	private const int API_FELICA				= 29;
	private const int API_BSI					= 30;
	private const int API_SLE44XX				= 31;
	private const int API_NTAG					= 32;
	private const int API_SRX					= 33;
	
	private const int API_SAMAVX				= 34;
	private const int API_EM4102				= 35;
	private const int API_SPI					= 36;
	private const int API_BLE					= 37;
	private const int API_EMVCO					= 38;
	
	private const int API_PN5180				= 39;
	private const int API_I2CCARD				= 40;
	private const int API_TOPAZ					= 41;
	private const int API_CTS					= 42;
	private const int API_TCSP					= 43;
	
	private const int API_MIRROR				= 44;
	#endregion
	
	//----
	public enum TProtocol : int
	{
		ASCII		= 0,
		BINARY		= 1,
	}
	
	public Logger			Log;											// logger for informative messages
	public Logger			LogRawData;										// logger for raw data information
	
	public StreamConnection	Connection;										// the connection used to exchange cmds and resps with the device
	public TProtocol		Protocol;
	public bool				UseCRC;											// true => insert the CRC in command packets and check it for response packets
	
	#region enumeration constants
	// Channels (cf. MW_STDDEFS.H)
	public const int CHANNEL_NONE				= 00;
	public const int CHANNEL_USB				= 01;
	public const int CHANNEL_COM1				= 02;
	public const int CHANNEL_COM2				= 03;
	public const int CHANNEL_I2C				= 04;
	public const int CHANNEL_COM3				= 05;
	public const int CHANNEL_SPI				= 06;
	
	public const int CHANNEL_CCID_DATA			= 16;
	public const int CHANNEL_CCID_CTRL			= 17;
	
	public const int CHANNEL_SAM1				= 32;
	public const int CHANNEL_SAM2				= 33;
	public const int CHANNEL_SAM3				= 34;
	public const int CHANNEL_SAM4				= 35;
	
	public const int CHANNEL_SC1				= 40;
	
	public const int CHANNEL_RNG				= 48;
	
	public const int CHANNEL_BLE				= 64;
	
	public const int CHANNEL_HOST				= 127;
	
	// Data directions (cf. MW_STDDEFS.H)
	public const int DIR_OUT					= 0;
	public const int DIR_IN						= 1;
	
	// COM parameters (cf. MW_CHAR_DEFS.H)
	public const int COM_WORDLENGTH_8			= 8;
	
	public const int COM_PARITY_NONE			= 0;
	public const int COM_PARITY_ODD				= 1;
	public const int COM_PARITY_EVEN			= 2;
	
	public const int COM_STOPBITS_0_5			= 1;
	public const int COM_STOPBITS_1				= 2;
	public const int COM_STOPBITS_1_5			= 3;
	public const int COM_STOPBITS_2				= 4;
	
	public const int COM_FLOWCONTROL_NONE		= 0;
	
	// USB device state (cf. MW_USBDEVCONTROL.H)
	public const int USB_DEVICE_STATE_NOTINIT	= 0;
	public const int USB_DEVICE_STATE_DEFAULT	= 1;
	public const int USB_DEVICE_STATE_ADDRESSED	= 2;
	public const int USB_DEVICE_STATE_CONFIGURED= 3;
	public const int USB_DEVICE_STATE_SUSPENDED	= 4;
	
	// GPIOs (cf. MW_PERIPHERALSDEFS.H)
	public const int GPIO0						= 0x01;
	public const int GPIO1						= 0x02;
	public const int GPIO2						= 0x04;
	public const int GPIO3						= 0x08;
	public const int GPIO4						= 0x10;
	public const int GPIO5						= 0x20;
	public const int GPIO6						= 0x40;
	public const int GPIO7						= 0x80;
	
	public const int GPIO_PUPD_NOPULL			= 0;
	public const int GPIO_PUPD_PULLUP			= 1;
	public const int GPIO_PUPD_PULLDOWN			= 2;
	
	public const int GPIO_OTYPE_PUSHPULL		= 0;
	public const int GPIO_OTYPE_OPENDRAIN		= 1;
	
	// LEDs (cf. MW_PERIPHERALSDEFS.H)
	public const int REDLED						= 0x01;
	public const int GREENLED					= 0x02;
	public const int YELLOWLED					= 0x04;
	public const int BLUELED					= 0x04;
	
	// Beep (cf. MW_BEEPERDEFS.H)
	public const int BEEP_FREQUENCY_HIGH		= 2400;
	public const int BEEP_FREQUENCY_LOW			= 2057;
	public const int BEEP_NEVER_STOP			= -1;
	
	// Tag Types (cf. MW_RFDEFS.H)
	public const int NOTAG						= 0;						// no tag available
	public const int LFTAG_EM4102				= 0x40;						// tag type : Low Frequency EM4xxx
	public const int LFTAG_HITAG1S				= 0x41;						// tag type : HITAG1(Standard) (was HitagS)
	public const int LFTAG_HITAG2				= 0x42;						// tag type : HITAG2
	public const int LFTAG_EM4150				= 0x43;						// tag type : EM4150
	public const int LFTAG_AT5555				= 0x44;						// tag type : Atmel AT5555
	public const int LFTAG_ISOFDX				= 0x45;						// tag type : FDX-B(ISO11784/11785)
	public const int LFTAG_EM4026				= 0x46;						// tag type : EM4026
	public const int LFTAG_HITAGU				= 0x47;						// tag type : HitagU
	public const int LFTAG_EM4305				= 0x48;						// tag type : EM4305
	public const int LFTAG_HIDPROX				= 0x49;						// tag type : HID-Prox
	public const int LFTAG_TIRIS				= 0x4A;						// tag type : TIRIS
	public const int LFTAG_COTAG				= 0x4B;						// tag type : COTAG
	public const int LFTAG_IOPROX				= 0x4C;						// tag type : IO Prox
	public const int LFTAG_INDITAG				= 0x4D;						// tag type : INDITAG
	public const int LFTAG_HONEYTAG				= 0x4E;						// tag type : HONEYTAG
	public const int LFTAG_AWID					= 0x4F;						// tag type : AWID
	public const int LFTAG_GPROX				= 0x50;						// tag type : G-Prox
	public const int LFTAG_PYRAMID				= 0x51;						// tag type : Pyramid
	public const int LFTAG_KERI					= 0x52;						// tag type : KERI
	public const int LFTAG_DEISTER				= 0x53;						// tag type : Deister LF
	
	public const int HFTAG_MIFARE				= 0x80;						// tag type : Mifare
	public const int HFTAG_ISO14443B			= 0x81;						// tag type : ISO14443-B
	public const int HFTAG_ISO15693				= 0x82;						// tag type : ISO15693
	public const int HFTAG_LEGIC				= 0x83;						// tag type : LEGIC
	public const int HFTAG_HIDICLASS			= 0x84;						// tag type : HID-iCLASS
	public const int HFTAG_FELICA				= 0x85;						// tag type : FeliCa
	public const int HFTAG_SRX					= 0x86;						// tag type : TI Tag-it / SRIxx
	public const int HFTAG_NFCP2P				= 0x87;						// tag type : NFC P2P
	
	// Crypto environments (cf. MW_MIFARECRYPTO.H / MW_DESFIRECRYPTO.H / MW_HITAG2CRYPTO.H)
	public const int CRYPTO_ENV0				= 0;						// environment 0
	public const int CRYPTO_ENV1				= 1;						// environment 1
	public const int CRYPTO_ENV2				= 2;						// environment 2
	public const int CRYPTO_ENV3				= 3;						// environment 3
	public const int CRYPTO_ENV_CNT				= 4;						// number of crypto environments supported by this device
	
	// DESFire file types (cf. MW_DESFIRECOMMANDS.H)
	public const int DESF_FILETYPE_STDDATAFILE		= 0;
	public const int DESF_FILETYPE_BACKUPDATAFILE	= 1;
	public const int DESF_FILETYPE_VALUEFILE		= 2;
	public const int DESF_FILETYPE_LINEARRECORDFILE	= 3;
	public const int DESF_FILETYPE_CYCLICRECORDFILE	= 4;
	
	// DESFire communication settings (null other values reserved)
	public const int DESF_COMMSET_PLAIN			= 0x00;
	public const int DESF_COMMSET_PLAIN_MACED	= 0x01;
	public const int DESF_COMMSET_FULLY_ENC		= 0x03;
	
	// DESFire authentication mode (cf. MW_DESFIRECRYPTO.H)
	public const int DESF_AUTHMODE_COMPATIBLE	= 0;
	public const int DESF_AUTHMODE_EV1			= 1;
	
	// DESFire key types (cf. MW_DESFIRECRYPTO.H)
	public const int DESF_KEYTYPE_3DES			= 0;
	public const int DESF_KEYTYPE_3K3DES		= 1;
	public const int DESF_KEYTYPE_AES			= 2;
	
	public const int DESF_KEYLEN_3DES			= 16;
	public const int DESF_KEYLEN_3K3DES			= 24;
	public const int DESF_KEYLEN_AES			= 16;
	#endregion
	
	//----
	public SimpleProtocol(StreamConnection Connection, TProtocol Protocol, bool UseCRC)
	{
		Log							= new Logger();
		LogRawData					= new Logger();
		
		this.Connection				= Connection;
		this.Protocol				= Protocol;
		this.UseCRC					= UseCRC;
		
		// Write timeout 2 s and read timeout 10 s, in milliseconds. The read side is longer
		// because some device functions take a while before they answer.
		Connection.WriteTimeout		= 2000;
		Connection.ReadTimeout		= 10*1000;
		// CR (0x0D) ends lines in the ASCII protocol, both when sending and when receiving.
		Connection.NewLine			= "\x0D";
	}
	
	//----
	public void ResetProtocol()
	{
		// The pause before and after the empty line gives the device time to finish or abandon a
		// partial command. Then all pending input is discarded, so the next RX starts at a frame
		// boundary.
		Thread.Sleep(100);
		if(Protocol==TProtocol.ASCII)
		{
			// cancel existing input and put device into idle if it was waiting for more input
			Connection.WriteLine("");
		}
		
		Thread.Sleep(1000);
		
		// discard remaining input
		while(Connection.TestByte())
			Connection.ReadByte();
	}
	
	//-------------
	public class SimplePacket : List<byte>
	{
		public ByteListWriter	Writer;
		public ByteListReader	Reader;
		
		//----
		public SimplePacket()
		{
			Writer	= new ByteListWriter(this);
			Reader	= new ByteListReader(this);
		}
		//----
		public SimplePacket(int APINr, int FuncNr)
		{
			// Command packets only set up a Writer. Reader stays null here, so a packet built this
			// way must not be parsed; responses come from the parameterless constructor.
			Writer	= new ByteListWriter(this);
			
			// The first two bytes of every command are the API number and the function number
			// within that API.
			Writer.WriteByte(APINr);
			Writer.WriteByte(FuncNr);
		}
		
		//----
		ushort UpdateCRC(ushort CRC, byte Byte)
		{
			Byte ^= (byte)CRC;
			Byte ^= (byte)(Byte<<4);
			
			return (ushort)(((Byte<<8)|(CRC>>8)) ^ (Byte>>4) ^ (Byte<<3));
		}
		//----
		ushort CalcCRC()
		{
			// The CRC starts at 0xFFFF and runs over every byte currently in the list. That
			// includes the API and function numbers, and for a response it includes the error byte
			// and the received CRC bytes.
			ushort CRC	= 0xFFFF;
			
			for(int i=0;i<Count;i++)
				CRC		= UpdateCRC(CRC, this[i]);
				
			return CRC;
		}
		
		//----
		public void AddCRC()
		{
			// Appends the CRC of everything written so far. It must be the last write to the
			// packet, because any byte added afterwards is not covered.
			Writer.WriteShort(CalcCRC());
		}
		public bool TestCRC()
		{
			// Receiving side: running the same CRC over the payload plus the CRC appended by the
			// sender gives a residue of zero. This holds only while AddCRC and the device write
			// the CRC in the same byte order.
			return CalcCRC()==0;
		}
		
		//----
		public void WriteByte(int Byte)
		{
			Writer.WriteByte(Byte);
		}
		
		//----
		public void WriteBytes(byte[] Bytes)
		{
			// Variable-length field: one length byte, then the data. A null array is sent as
			// length 0 with no data, so null and empty look the same to the device.
			if(Bytes==null)
				Writer.WriteByte(0);
			else
			{
				Writer.WriteByte(Bytes.Length);
				Writer.WriteBytes(Bytes);
			}
		}
		
		//----
		public byte ReadByte()
		{
			return Reader.ReadByte();
		}
		
		//----
		public byte[] ReadBytes()
		{
			// Mirror of WriteBytes: one length byte, then that many bytes.
			return Reader.ReadBytes(Reader.ReadByte());
		}
		
		//----
		public int[] ReadInts()
		{
			return Reader.ReadInts(Reader.ReadByte());
		}
		
		//----
		public byte[] ReadBytesShort()
		{
			// Same as ReadBytes, but with a 16-bit length prefix for payloads that may exceed 255
			// bytes.
			return Reader.ReadBytes(Reader.ReadShort());
		}
		
		//----
		public bool ReadBool()
		{
			return Reader.ReadByte()!=0;
		}
		
		//----
		public void TestTrue()
		{
			// Turns a false result byte into an exception. This suits functions where the caller
			// has no useful way to handle failure.
			if(!ReadBool())
				throw new ApplicationException("Execution of function failed!");
		}
		
		//----
		public override string ToString()
		{
			// Debug format: the byte count as 4 hex digits in parentheses, then each byte as 2 hex
			// digits. Example: "(0003) 05 00 FF".
			string S	= "("+Count.ToString("X4")+")";
			for(int i=0;i<Count;i++)
			{
				S		+=" ";
				S		+= this[i].ToString("X2");
			}
			return S;
		}
	}
	//----
	void TXASCII(SimplePacket Command)
	{
		// Each byte becomes two uppercase hex characters with no separators. WriteLine then adds
		// the CR that ends the command.
		string S		= "";
		for(int i=0;i<Command.Count;i++)
			S			+= Command[i].ToString("X2");
		Connection.WriteLine(S);
	}
	//----
	SimplePacket RXASCII()
	{
		// One response is one line ended by the CR set as NewLine in the constructor, holding two
		// hex characters per byte. Example: "0001" becomes the bytes 00 01.
		string S		= Connection.ReadLine();
		SimplePacket Response = new SimplePacket();
		byte[] ByteStr	= Tools.ConvTwoHexCharsPerByteToBytes(S);
		// A null result means the text could not be read as hex pairs. It is raised as an error so
		// that no partially parsed packet reaches the caller.
		if(ByteStr==null)
			throw new ApplicationException("Invalid response from device");
		Response.Writer.WriteBytes(ByteStr);
		return Response;
	}
	
	//----
	void TXBinary(SimplePacket Command)
	{
		// Binary frame layout: a 2-byte little-endian length followed by the payload. The CRC is
		// already part of Command.Count here, so the length covers it. Example: 5 payload bytes
		// plus 2 CRC bytes give the prefix 07 00.
		byte[] Packet	= new byte[2+Command.Count];
		Packet[0]		= (byte)(Command.Count&0xFF);
		Packet[1]		= (byte)(Command.Count>>8);
		Command.CopyTo(Packet, 2);
		Connection.WriteBytes(Packet);
	}
	//----
	SimplePacket RXBinary()
	{
		SimplePacket Response	= new SimplePacket();
		// The length arrives low byte first, matching TXBinary. The loop then blocks on the
		// connection for each byte until all Length bytes have arrived or the read timeout fires.
		int Length					= Connection.ReadByte();
		Length					|= Connection.ReadByte()<<8;
		for(int i=0;i<Length;i++)
			Response.Writer.WriteByte(Connection.ReadByte());
		return Response;
	}
	//----
	void TX(SimplePacket Command)
	{
		// The CRC is appended to the packet in place. Passing the same packet to TX twice would
		// append a second CRC, so every call needs a freshly built command.
		if(UseCRC)
			Command.AddCRC();
		LogRawData.WriteLine("TX: "+Command.ToString());
		switch(Protocol)
		{
		case TProtocol.ASCII: 
			TXASCII(Command);
			break;
			
		case TProtocol.BINARY: 
			TXBinary(Command);
			break;
			
		default:
			throw new ApplicationException("Invalid protocol");
		}
	}
	
	//----
	public enum ProtocolError : int
	{
		NONE				= 0,
		UNKNOWN_FUNCTION	= 1,
		MISSING_PARAMETER	= 2,
		UNUSED_PARAMETERS	= 3,
		INVALID_FUNCTION	= 4,
		PARSER				= 5,
		LENGTH				= 6,
	}
	
	//----
	SimplePacket RX()
	{
		SimplePacket Response;
		switch(Protocol)
		{
		case TProtocol.ASCII: 
			Response	= RXASCII();
			break;
			
		case TProtocol.BINARY: 
			Response	= RXBinary();
			break;
			
		default:
			throw new ApplicationException("Invalid protocol");
		}

		LogRawData.WriteLine("RX: "+Response.ToString());
		
		// The CRC is checked before any field is parsed. A corrupted frame is rejected as a whole
		// rather than giving a misleading error code.
		if(UseCRC && !Response.TestCRC())
			throw new ApplicationException("Received wrong CRC");
		
		// analyse response packet
		ProtocolError PMIError			= (ProtocolError)Response.Reader.ReadByte();
		if(PMIError!=ProtocolError.NONE)
			throw new ApplicationException("Execution failed ("+PMIError.ToString()+")");
		
		return Response;
	}
	
	//----
	SimplePacket TXRX(SimplePacket Command)
	{
		// Strictly one command, then one response, with no matching of replies to requests. If a
		// response is left unread, the stream falls out of step; ResetProtocol is the way to drain
		// it.
		TX(Command);
		return RX();
	}
	
	//-----------------------------------------------------------------------------------
	#region SP API: SYSTEM

	//----
	/// <summary>
	/// Immediate restart (i.e. reset) of the device firmware
	/// </summary>
	public void RestartFirmware()
	{
		// Only sent, never answered with a read: the device restarts, so waiting for a response
		// would just run into the read timeout. If a reply does arrive, ResetProtocol drains it.
		TX(new SimplePacket(API_SYS, 0x01));
	}
	//----
	/// <summary>
	/// Command to let the device restart into the bootloader. Host receives an "ok" response before.  This command shall be used for a remote software update.
	/// </summary>
	public void StartBootloader()
	{
		// Sent without reading the reply, as with RestartFirmware. Any "ok" the device sends stays
		// in the input until it is drained.
		TX(new SimplePacket(API_SYS, 0x02));
	}
	
	//----
	/// <summary>
	/// Returns a version info string
	/// </summary>
	/// <returns></returns>
	public string GetVersionString()
	{
		SimplePacket Command		= new SimplePacket(API_SYS, 0x04);
		// The requested maximum length travels in one byte, so 255 is the largest possible
		// request.
		Command.Writer.WriteByte(0xFF);											// read 255 chars
		SimplePacket Response	= TXRX(Command);
		
		return Encoding.ASCII.GetString(Response.ReadBytes());
	}
	
	//----
	/// <summary>
	/// Returns info on the type of the USB-interface (MEDIUM or HIGH speed). 
	/// </summary>
	/// <returns>
	/// Returns either Dallatix.Connection.USB_DEV_MEDIUM_SPEED or Dallatix.Connection.USB_DEV_HIGH_SPEED
	/// </returns>
	public int GetUSBType()
	{
		SimplePacket Response	= TXRX(new SimplePacket(API_SYS, 0x05));
		
		return Response.Reader.ReadByte();
	}
	
	//----
	/// <summary>
	/// Returns the unique ID of the device
	/// </summary>
	/// <returns>byte[12]</returns>
	public byte[] GetDeviceUID()
	{
		SimplePacket Command	= new SimplePacket(API_SYS, 0x08);
		SimplePacket Response = TXRX(Command);
		
		// The UID has a fixed length of 12 bytes and no length prefix.
		return Response.Reader.ReadBytes(12);
	}
	
	//----
	/// <summary>
	/// Sends a TLV string to the device to set parameter values. 
	/// </summary>
	/// <param name="TLVBytes">TLV like parameter string</param>
	public void SetParameters(byte[] TLVBytes)
	{
		SimplePacket Command	= new SimplePacket(API_SYS, 0x09);
		 
		Command.Writer.WriteBytes(TLVBytes);
		
		TXRX(Command);
	}
	
	//----
	public enum Error : int
	{
		NONE					= 0,
		OUTOFMEMORY				= 1,
		ISALREADYINIT			= 2,
		NOTINIT					= 3,
		ISALREADYOPEN			= 4,
		NOTOPEN					= 5,
		RANGE					= 6,
		PARAMETER				= 7,
		GENERAL					= 8,
		NOTSUPPORTED			= 9,
		STATE					= 10,
		COMPATIBILITY			= 11,
		DATA					= 12,
		
		UNKNOWNSTORAGEID		= 100,
		WRONGINDEX				= 101,
		FLASHERASE				= 102,
		FLASHWRITE				= 103,
		SECTORNOTFOUND			= 104,
		STORAGEFULL				= 105,
		STORAGEINVALID			= 106,
		TRANSACTIONLIMIT		= 107,
		
		UNKNOWNFS				= 200,
		FILENOTFOUND			= 201,
		FILEALREADYEXISTS		= 202,
		ENDOFFILE				= 203,
		STORAGENOTFOUND			= 204,
		STORAGEALREADYMOUNTED	= 205,
		ACCESSDENIED			= 206,
		FILECORRUPT				= 207,
		INVALIDFILEENV			= 208,
		INVALIDFILEID			= 209,
		RESOURCELIMIT			= 210,
	}
	
	//----
	/// <summary>
	/// Returns the error number of the last error occurred. 
	/// This function can be used to get detailed information in case another function fails. 
	/// </summary>
	/// <returns>device error code</returns>
	public Error GetLastError()
	{
		SimplePacket Response	= TXRX(new SimplePacket(API_SYS, 0x0A));
		
		// The error code is read as a 32-bit value and cast to Error. A code not listed in the
		// enum keeps its numeric value.
		return (Error)Response.Reader.ReadUInt();
	}
	
	//----
	/// <summary>
	/// Performance of device internal diagnostics. Passes input and contemporaries output of diagnostics to caller. 
	/// </summary>
	/// <param name="Mode">Function selection</param>
	/// <param name="In">Input bytes (See device docs)</param>
	/// <param name="Out">Output bytes (See device docs)</param>
	/// <param name="MaxOutLen">Maximum number of output bytes for performance</param>
	/// <returns></returns>
	public int Diagnostic(int Mode, byte[] In, out byte[] Out, int MaxOutLen)
	{
		SimplePacket Command	= new SimplePacket(API_SYS, 0x0B);
		
		Command.WriteByte(Mode);
		Command.WriteBytes(In);
		// MaxOutLen goes out as a single byte, so the device can be asked for at most 255 output
		// bytes.
		Command.WriteByte(MaxOutLen);
		
		SimplePacket Response = TXRX(Command);
		
		// The diagnostic result comes before the length-prefixed output bytes. The read order must
		// follow that layout.
		int Result	= Response.Reader.ReadInt();
		Out			= Response.ReadBytes();
		return Result;
	}
	
	//----
	public class TVersionInfo
	{
		public int		Compatibility;
		public int		BootBranch;
		public int		BootVersion;
		public int		FirmwareKeyType;
		public int		BranchNum;
		public char		BranchChar;
		public int		FirmwareVersion;
		public string	AppChars;
		public int		AppVersion;
		
		/// <summary>
		/// Fields are read in the exact wire order. Reordering these lines would shift every
		/// following field.
		/// </summary>
		public TVersionInfo(SimplePacket Response)
		{
			Compatibility	= Response.Reader.ReadUShort();
			BootBranch		= Response.Reader.ReadUShort();
			BootVersion		= Response.Reader.ReadUShort();
			FirmwareKeyType	= Response.Reader.ReadUShort();
			BranchNum		= Response.Reader.ReadByte();
			BranchChar		= Response.Reader.ReadASCIIChar();
			FirmwareVersion	= Response.Reader.ReadUShort();
			// AppChars is a fixed 4-character field.
			AppChars		= Response.Reader.ReadString(4);
			AppVersion		= Response.Reader.ReadUShort();
		}
	}
	
	//----
	/// <summary>
	/// Returns firmware major/minor version, protocol version and supported chip set. 
	/// </summary>
	/// <returns></returns>
	public TVersionInfo GetVersionInfo()
	{
		SimplePacket Response	= TXRX(new SimplePacket(API_SYS, 0x0E));
		
		return new TVersionInfo(Response);
	}
	#endregion
	
	//-----------------------------------------------------------------------------------
	#region SP API: IO control over serial interface
	
	//----
	/// <summary>
	/// sends a byte on a specific channel
	/// </summary>
	/// <param name="Channel"></param>
	/// <param name="Byte"></param>
	public void WriteByte(int Channel, int Byte)
	{
		SimplePacket Command	= new SimplePacket(API_IO, 0x00);
		 
		Command.Writer.WriteByte(Channel);
		Command.Writer.WriteByte(Byte);
		
		TXRX(Command);
	}
	//----
	/// <summary>
	/// receives a byte on a specific channel
	/// </summary>
	/// <param name="Channel"></param>
	/// <returns></returns>
	public byte ReadByte(int Channel)
	{
		SimplePacket Command	= new SimplePacket(API_IO, 0x01);
		 
		Command.Writer.WriteByte(Channel);
		
		SimplePacket Response	= TXRX(Command);
		
		return Response.Reader.ReadByte();
	}
	
	//----
	/// <summary>
	/// Tests if send/receive buffer of specific channel is empty 
	/// </summary>
	/// <param name="Channel">Channel</param>
	/// <param name="Dir">Direction (send or receive)</param>
	/// <returns>false=not empty; true=empty</returns>
	public bool TestEmpty(int Channel, int Dir)
	{
		SimplePacket Command	= new SimplePacket(API_IO, 0x02);
		 
		Command.Writer.WriteByte(Channel);
		Command.Writer.WriteByte(Dir);
		
		SimplePacket Response	= TXRX(Command);
		
		return Response.Reader.ReadBool();
	}
	//----
	/// <summary>
	/// Tests if send/receive buffer of specific channel is full 
	/// </summary>
	/// <param name="Channel"></param>
	/// <param name="Dir"></param>
	/// <returns>false=not full; true=full</returns>
	public bool TestFull(int Channel, int Dir)
	{
		SimplePacket Command	= new SimplePacket(API_IO, 0x03);
		 
		Command.Writer.WriteByte(Channel);
		Command.Writer.WriteByte(Dir);
		
		SimplePacket Response	= TXRX(Command);
		
		return Response.Reader.ReadBool();
	}
	
	//----
	/// <summary>
	/// Returns the size of the send/receive buffer of specific channel 
	/// </summary>
	/// <param name="Channel"></param>
	/// <param name="Dir"></param>
	/// <returns>buffer size in bytes</returns>
	public int GetBufferSize(int Channel, int Dir)
	{
		SimplePacket Command	= new SimplePacket(API_IO, 0x04);
		 
		Command.Writer.WriteByte(Channel);
		Command.Writer.WriteByte(Dir);
		
		SimplePacket Response	= TXRX(Command);
		
		return Response.Reader.ReadUShort();
	}
	//----
	/// <summary>
	/// Returns the number of bytes currently stored in send/receive buffer of specific channel 
	/// </summary>
	/// <param name="Channel"></param>
	/// <param name="Dir"></param>
	/// <returns>number of bytes in buffer</returns>
	public int GetByteCount(int Channel, int Dir)
	{
		SimplePacket Command	= new SimplePacket(API_IO, 0x05);
		 
		Command.Writer.WriteByte(Channel);
		Command.Writer.WriteByte(Dir);
		
		SimplePacket Response	= TXRX(Command);
		
		return Response.Reader.ReadUShort();
	}
	
	//----
	public struct TCOMParameters
	{
		public int		BaudRate;
		public int		WordLength;
		public int		Parity;
		public int		StopBits;
		public int		FlowControl;
		
		//----
		public TCOMParameters(int BaudRate=115200, int WordLength=COM_WORDLENGTH_8, int Parity=COM_PARITY_NONE, int StopBits=COM_STOPBITS_1, int FlowControl=COM_FLOWCONTROL_NONE)
		{
			this.BaudRate		= BaudRate;
			this.WordLength		= WordLength;
			this.Parity			= Parity;
			this.StopBits		= StopBits;
			this.FlowControl	= FlowControl;
		}
		//----
		public byte[] GetBytes()
		{
			// Serialized as a 32-bit baud rate followed by four single bytes, 8 bytes in all,
			// which SetCOMParameters then sends with a one-byte length prefix.
			List<byte> ByteList		= new List<byte>();
			ByteListWriter Writer	= new ByteListWriter(ByteList);
			
			Writer.WriteInt(BaudRate);
			Writer.WriteByte(WordLength);
			Writer.WriteByte(Parity);
			Writer.WriteByte(StopBits);
			Writer.WriteByte(FlowControl);
			
			return Tools.CopyBytesFrom(ByteList);
		}
	}
	
	//----
	/// <summary>
	/// Set/changes transmission parameters specific channel 
	/// </summary>
	/// <param name="Channel"></param>
	/// <param name="COMParameters"></param>
	/// <returns>true=success; false=error</returns>
	public bool SetCOMParameters(int Channel, TCOMParameters COMParameters)
	{
		SimplePacket Command	= new SimplePacket(API_IO, 0x09);
		 
		Command.Writer.WriteByte(Channel);
		Command.Writer.WriteBytes(COMParameters.GetBytes());
		
		SimplePacket Response	= TXRX(Command);
		
		return Response.Reader.ReadBool();
	}
	
	//----
	public int GetUSBDeviceState()
	{
		SimplePacket Command	= new SimplePacket(API_IO, 0x0A);
		
		SimplePacket Response	= TXRX(Command);
		
		return Response.Reader.ReadByte();
	}
	
	//----
	public int GetHostChannel()
	{
		SimplePacket Command	= new SimplePacket(API_IO, 0x0B);
		
		SimplePacket Response	= TXRX(Command);
		
		return Response.Reader.ReadByte();
	}
	
	//----
	public void USBRemoteWakeup()
	{
		SimplePacket Command	= new SimplePacket(API_IO, 0x0C);
		
		TXRX(Command);
	}
	
	//----
	/// <summary>
	/// Sends the bytes on the specified channel
	/// </summary>
	/// <param name="Channel"></param>
	/// <param name="Bytes"></param>
	/// <returns>number of bytes written</returns>
	public int WriteBytes(int Channel, byte[] Bytes)
	{
		SimplePacket Command	= new SimplePacket(API_IO, 0x0D);
		 
		Command.Writer.WriteByte(Channel);
		// The length is written as a 16-bit value ahead of the data, which allows up to 65535
		// bytes. The packet's own WriteBytes helper with its one-byte prefix is not used here.
		Command.Writer.WriteUShort((uint)Bytes.Length);
		Command.Writer.WriteBytes(Bytes);
		
		SimplePacket Response	= TXRX(Command);
		
		return Response.Reader.ReadUShort();
	}
	
	//----
	/// <summary>
	/// Reads the specified number of bytes from the specified channel
	/// </summary>
	/// <param name="Channel"></param>
	/// <param name="ByteCount"></param>
	/// <returns></returns>
	public byte[] ReadBytes(int Channel, int ByteCount)
	{
		SimplePacket Command	= new SimplePacket(API_IO, 0x0E);
		 
		Command.Writer.WriteByte(Channel);
		// The count is cast to 16 bits. The reply carries its own 16-bit length, which can be
		// smaller than the count requested.
		Command.Writer.WriteUShort((ushort)ByteCount);
		
		SimplePacket Response	= TXRX(Command);
		
		return Response.ReadBytesShort();
	}
	
	//----
	/// <summary>
	/// Initialize a device channel 
	/// </summary>
	/// <param name="Channel"></param>
	/// <returns>true=success; false=error</returns>
	public bool InitChannel(int Channel)
	{
		SimplePacket Command	= new SimplePacket(API_IO, 0x0F);
		 
		Command.Writer.WriteByte(Channel);
		
		SimplePacket Response	= TXRX(Command);
		
		return Response.Reader.ReadBool();
	}
	//----
	/// <summary>
	/// De-Initialize a device channel 
	/// </summary>
	/// <param name="Channel"></param>
	/// <returns>true=success; false=error</returns>
	public bool DeInitChannel(int Channel)
	{
		SimplePacket Command	= new SimplePacket(API_IO, 0x10);
		 
		Command.Writer.WriteByte(Channel);
		
		SimplePacket Response	= TXRX(Command);
		
		return Response.Reader.ReadBool();
	}
	
	#endregion
	

	//-----------------------------------------------------------------------------------
	#region SP API: Peripherals
	
	//----
	/// <summary>
	/// Configure a set of GPIOs as outputs 
	/// </summary>
	/// <param name="Bits"></param>
	/// <param name="PullUpDown"></param>
	/// <param name="OutputType"></param>
	public void GPIOConfigureOutputs(int Bits, int PullUpDown, int OutputType)
	{
		SimplePacket Command = new SimplePacket(API_PERIPH, 0x00);
		 
		Command.Writer.WriteByte(Bits);
		Command.Writer.WriteByte(PullUpDown);
		Command.Writer.WriteByte(OutputType);
		
		TXRX(Command);
	}
	
	//----
	/// <summary>
	/// Configure a set of GPIOs as inputs 
	/// </summary>
	/// <param name="Bits"></param>
	/// <param name="PullUpDown"></param>
	public void GPIOConfigureInputs(int Bits, int PullUpDown)
	{
		SimplePacket Command	= new SimplePacket(API_PERIPH, 0x01);
		 
		Command.Writer.WriteByte(Bits);
		Command.Writer.WriteByte(PullUpDown);
		
		TXRX(Command);
	}
	
	//----
	/// <summary>
	/// Set a set of GPIOs 
	/// </summary>
	/// <param name="Bits"></param>
	public void GPIOSetBits(int Bits)
	{
		SimplePacket Command	= new SimplePacket(API_PERIPH, 0x02);
		 
		Command.Writer.WriteByte(Bits);
		
		TXRX(Command);
	}
	
	//----
	/// <summary>
	/// Clears a set of GPIOs 
	/// </summary>
	/// <param name="Bits"></param>
	public void GPIOClearBits(int Bits)
	{
		SimplePacket Command	= new SimplePacket(API_PERIPH, 0x03);
		 
		Command.Writer.WriteByte(Bits);
		
		TXRX(Command);
	}
	
	//----
	/// <summary>
	/// Toggles a set of GPIOs 
	/// </summary>
	/// <param name="Bits"></param>
	public void GPIOToggleBits(int Bits)
	{
		SimplePacket Command	= new SimplePacket(API_PERIPH, 0x04);
		 
		Command.Writer.WriteByte(Bits);
		
		TXRX(Command);
	}
	
	//----
	/// <summary>
	/// Blinking of set of GPIOs 
	/// </summary>
	/// <param name="Bits"></param>
	/// <param name="TimeHi"></param>
	/// <param name="TimeLo"></param>
	public void GPIOBlinkBits(int Bits, int TimeHi, int TimeLo)
	{
		SimplePacket Command	= new SimplePacket(API_PERIPH, 0x05);
		 
		Command.Writer.WriteByte(Bits);
		// Times go out as 16-bit values, so each phase is limited to 0..65535.
		Command.Writer.WriteUShort((uint)TimeHi);
		Command.Writer.WriteUShort((uint)TimeLo);
		
		TXRX(Command);
	}
	
	//----
	/// <summary>
	/// Tests a single GPIO 
	/// </summary>
	/// <param name="Bit"></param>
	/// <returns>logical state of pin</returns>
	public int GPIOTestBit(int Bit)
	{
		SimplePacket Command	= new SimplePacket(API_PERIPH, 0x06);
		 
		Command.Writer.WriteByte(Bit);
		
		SimplePacket Response	= TXRX(Command);
		
		return Response.ReadByte();
	}
	
	//----
	/// <summary>
	/// Beeps a user chosen tone 
	/// </summary>
	/// <param name="Volume"></param>
	/// <param name="Frequency"></param>
	/// <param name="OnTime"></param>
	/// <param name="OffTime"></param>
	public void Beep(int Volume, int Frequency, int OnTime, int OffTime)
	{
		SimplePacket Command	= new SimplePacket(API_PERIPH, 0x07);
		 
		Command.Writer.WriteByte(Volume);
		// Frequency and times are 16-bit fields. The BEEP_ frequency constants fit within that
		// range.
		Command.Writer.WriteUShort((uint)Frequency);
		Command.Writer.WriteUShort((uint)OnTime);
		Command.Writer.WriteUShort((uint)OffTime);
		
		TXRX(Command);
	}
	
	//----
	/// <summary>
	/// Configure LEDs and initialized them to off 
	/// </summary>
	/// <param name="LEDs"></param>
	public void LEDInit(int LEDs)
	{
		SimplePacket Command	= new SimplePacket(API_PERIPH, 0x10);
		 
		Command.Writer.WriteByte(LEDs);
		
		TXRX(Command);
	}
	//----
	/// <summary>
	/// Turns LEDs on 
	/// </summary>
	/// <param name="LEDs"></param>
	public void LEDOn(int LEDs)
	{
		SimplePacket Command	= new SimplePacket(API_PERIPH, 0x11);
		 
		Command.Writer.WriteByte(LEDs);
		
		TXRX(Command);
	}
	//----
	/// <summary>
	/// Turns LEDs off 
	/// </summary>
	/// <param name="LEDs"></param>
	public void LEDOff(int LEDs)
	{
		SimplePacket Command	= new SimplePacket(API_PERIPH, 0x12);
		 
		Command.Writer.WriteByte(LEDs);
		
		TXRX(Command);
	}
	//----
	/// <summary>
	/// Toggles LEDs 
	/// </summary>
	/// <param name="LEDs"></param>
	public void LEDToggle(int LEDs)
	{
		SimplePacket Command	= new SimplePacket(API_PERIPH, 0x13);
		 
		Command.Writer.WriteByte(LEDs);
		
		TXRX(Command);
	}
	//----
	/// <summary>
	/// Blinking of LEDs 
	/// </summary>
	/// <param name="LEDs"></param>
	/// <param name="TimeOn"></param>
	/// <param name="TimeOff"></param>
	public void LEDBlink(int LEDs, int TimeOn, int TimeOff)
	{
		SimplePacket Command	= new SimplePacket(API_PERIPH, 0x14);
		 
		Command.Writer.WriteByte(LEDs);
		Command.Writer.WriteUShort((uint)TimeOn);
		Command.Writer.WriteUShort((uint)TimeOff);
		
		TXRX(Command);
	}
	#endregion
	
	//-----------------------------------------------------------------------------------
	#region SP API: Memory handling

	
	//----
	/// <summary>
	/// Copies Source to returned byte array
	/// </summary>
	/// <param name="Source"></param>
	/// <returns></returns>
	public byte[] CopyBytes(byte[] Source)
	{
		SimplePacket Command				= new SimplePacket(API_MEM, 0x01);

		// Source uses a 16-bit length prefix here, unlike the one-byte prefix of
		// SimplePacket.WriteBytes.
		Command.Writer.WriteShort(Source.Length);
		Command.Writer.WriteBytes(Source);
		
		SimplePacket Response				= TXRX(Command);
		return Response.ReadBytesShort();
	}
	
	//----
	public byte[] FillBytes(int Value, int ByteCount)
	{
		SimplePacket Command				= new SimplePacket(API_MEM, 0x02);

		// The count comes before the fill value, in the order the device parses them.
		Command.Writer.WriteShort(ByteCount);
		Command.Writer.WriteByte(Value);
		
		SimplePacket Response				= TXRX(Command);
		return Response.ReadBytesShort();
	}
	
	#endregion
	
	//-----------------------------------------------------------------------------------
	#region SP API: RF hardware control

	
	//-----
	/// <summary>
	/// Returns the tag mask bit for a given tag type
	/// </summary>
	/// <param name="TagType"></param>
	/// <returns></returns>
	public static int TagMask(int TagType)
	{
		// Only the low 5 bits of the tag type select the bit, because LF and HF types are passed
		// in separate masks. Example: HFTAG_ISO15693 0x82 gives 1<<2 = 4, and LFTAG_HITAG2 0x42
		// also gives 4, but they go into different arguments of SetTagTypes.
		return 1<<(TagType&0x1F);
	}
	
	//----
	/// <summary>
	/// Performs tag search using the tag types defined using another command. 
	/// </summary>
	/// <param name="TagType">type of detected tag</param>
	/// <param name="IDBitCount">exact bit count of UID</param>
	/// <param name="ID">byte aligned UID</param>
	/// <param name="MaxIDBytes"> maximal number of bytes preallocated within pID </param>
	/// <returns>false = no tag found; true = tag found</returns>
	public bool SearchTag(out int TagType, out int IDBitCount, out byte[] ID, int MaxIDBytes)
	{
		SimplePacket Command	= new SimplePacket(API_RF, 0x00);
		// MaxIDBytes is sent in one byte and caps the ID length the device returns.
		Command.Writer.WriteByte(MaxIDBytes);
		 
		SimplePacket Response = TXRX(Command);
		
		// The out values are set before the found flag is checked, so callers get 0, 0 and null
		// when no tag is present.
		TagType				= 0;
		IDBitCount			= 0;
		ID					= null;
		if(Response.Reader.ReadByte()==0)
			return false;
		
		TagType				= Response.Reader.ReadByte();
		// IDBitCount is the exact bit length, and ID holds those bits rounded up to whole bytes.
		// Example: 40 bits arrive as 5 bytes.
		IDBitCount			= Response.Reader.ReadByte();
		ID					= Response.ReadBytes();
		
		return true;
	}
	public class SearchTagResult
	{
		public int			TagType;
		public BitArray		ID;
		
		public SearchTagResult(int TagType, int IDBitCount, byte[] ID)
		{
			this.TagType		= TagType;
			this.ID				= new BitArray(ID, IDBitCount);
		}
	}
	//----
	/// <summary>
	/// Performs a tag search with a maximum ID length supported (i.e. 255 bytes)
	/// </summary>
	/// <returns></returns>
	public SearchTagResult SearchTag()
	{
		int TagType, IDBitCount;
		byte[] ID;
		// Returns null instead of a result when no tag was found.
		return SearchTag(out TagType, out IDBitCount, out ID, 255) ? new SearchTagResult(TagType, IDBitCount, ID) : null;
	}
	
	//----
	/// <summary>
	/// Sets the tag types to be searched by following SearchTag(). All unsupported types are switched off.
	/// </summary>
	/// <param name="LFTagTypes">bitmask of TagMask() values</param>
	/// <param name="HFTagTypes">bitmask of TagMask() values</param>
	public void SetTagTypes(int LFTagTypes, int HFTagTypes)
	{
		SimplePacket Command	= new SimplePacket(API_RF, 0x02);
		// Both masks go out as 32-bit values built from TagMask bits, LF first.
		Command.Writer.WriteInt(LFTagTypes);
		Command.Writer.WriteInt(HFTagTypes);
		
		TXRX(Command);
	}
	//----
	/// <summary>
	/// Switches off RF field and disables any tag. It is recommended to use this function when not using RF. 
	/// </summary>
	public void SetRFOff()
	{
		TXRX(new SimplePacket(API_RF, 0x01));
	}
	
	//----
	/// <summary>
	/// Sends with LF TX module and receives LF tag response with a sampling frequency 2x 125 kHz (2 samples per bit period) 
	/// </summary>
	/// <param name="TXSequence"></param>
	/// <param name="RXSampleCount"></param>
	/// <returns></returns>
	public int[] LFSequencer(Sequence TXSequence, int RXSampleCount)
	{
		SimplePacket Command	= new SimplePacket(API_LF, 0x00);
		Command.Writer.WriteShort(TXSequence.Count);
		Command.Writer.WriteBytes(TXSequence);
		// Each received sample takes 2 bytes, so the byte count is twice the sample count.
		// Example: 100 samples are requested as 200 bytes.
		Command.Writer.WriteShort(2*RXSampleCount); // count of bytes, not int (=4 bytes)
		 
		SimplePacket Response = TXRX(Command);
		
		Response.TestTrue();
		
		// The device reports the sample length in bytes. Halving it gives the number of 16-bit
		// samples read below.
		int[] RXSequence		= new int[Response.Reader.ReadShort()/2];
		for(int i=0;i<RXSequence.Length;i++)
			RXSequence[i]		= Response.Reader.ReadShort();
		
		return RXSequence;
	}
	#endregion
	
	
	//-----------------------------------------------------------------------------------
	#region SP API: AT55 protocol
	//----
	/// <summary>
	/// Starts the AT timing sequence on the currently selected tag. The RF power provided by the reader is switched to 100%.  
	/// </summary>
	public void AT55_Begin()
	{
		TXRX(new SimplePacket(API_AT55, 0x00));
	}
	
	//----
	/// <summary>
	/// Reads a block and returns the 32 data bits belonging to it. The selected tag must support this operation. 
	/// </summary>
	/// <param name="Address"></param>
	/// <returns></returns>
	public byte[] AT55_ReadBlock(int Address)
	{

		SimplePacket Command	= new SimplePacket(API_AT55, 0x01);
		Command.Writer.WriteByte(Address);
		 
		SimplePacket Response = TXRX(Command);
		Response.TestTrue();
	
		// A block is always 4 bytes, with no length prefix.
		return Response.Reader.ReadBytes(4);
	}

	//----
	/// <summary>
	/// Writes one tag block with the passed data and password. The selected tag must support this operation. 
	/// </summary>
	/// <param name="TagAddress"></param>
	/// <param name="Data"></param>
	/// <param name="DataOffset"></param>
	public void AT55_WriteBlock(int TagAddress, byte[] Data, int DataOffset)
	{
		SimplePacket Command	= new SimplePacket(API_AT55, 0x03);
		Command.Writer.WriteByte(TagAddress);
		// Exactly 4 bytes are taken, starting at DataOffset, and sent with a one-byte length
		// prefix. Data must hold at least DataOffset+4 bytes.
		Command.Writer.WriteBytes(Tools.CopyBytesFrom(Data, DataOffset, 4));
		
		TXRX(Command).TestTrue();
	}
	//----
	/// <summary>
	/// Writes bytes 0..3 of the passed data and password. The selected tag must support this operation. 
	/// </summary>
	/// <param name="TagAddress"></param>
	/// <param name="Data"></param>
	public void AT55_WriteBlock(int TagAddress, byte[] Data)
	{
		AT55_WriteBlock(TagAddress, Data, 0);
	}
	#endregion

	
	//-----------------------------------------------------------------------------------
	#region SP API: MIFARE Desfire protocol
	//----
	/// <summary>
	/// Returns the list of existing Application IDs (AIDs)
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to use for command/response encryption (see DESF_ constants)</param>
	/// <returns></returns>
	public int[] DESFire_GetApplicationIDs(int CryptoEnv)
	{
		SimplePacket Command				= new SimplePacket(API_DESFIRE, 0x00);
		Command.Writer.WriteByte(CryptoEnv);
		// Maximum number of AIDs the device should return.
		Command.Writer.WriteByte(28);
		SimplePacket Response				= TXRX(Command);
		
		// A false result byte means the card operation failed, and null is returned without
		// parsing further. The same pattern applies to the other DESFire reads below.
		if(!Response.ReadBool())
			return null;
		return Response.ReadInts();
	}
	//----
	/// <summary>
	/// Creates an Application with the given AID (Application ID) and master key settings
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to use for command/response encryption (see DESF_ constants)</param>
	/// <param name="AID"></param>
	/// <param name="MasterKeySettings">Key settings of the application master key</param>
	/// <returns></returns>
	public bool DESFire_CreateApplication(int CryptoEnv, int AID, TDESFireMasterKeySettings MasterKeySettings)
	{
		SimplePacket Command				= new SimplePacket(API_DESFIRE, 0x01);
		Command.Writer.WriteByte(CryptoEnv);
		Command.Writer.WriteInt(AID);
		Command.Writer.WriteBytes(MasterKeySettings.GetBytes());
		SimplePacket Response				= TXRX(Command);
		
		return Response.ReadBool();
	}
	//----
	/// <summary>
	/// Selects an Application with the given Application ID (PCD_DESF_SELECT_APPLICATION)
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to use for command/response encryption (see DESF_ constants)</param>
	/// <param name="AID">Application ID</param>
	/// <returns></returns>
	public bool DESFire_SelectApplication(int CryptoEnv, int AID)
	{
		SimplePacket Command				= new SimplePacket(API_DESFIRE, 0x03);
		Command.Writer.WriteByte(CryptoEnv);
		Command.Writer.WriteInt(AID);
		SimplePacket Response				= TXRX(Command);
		
		return Response.ReadBool();
	}
	//----
	/// <summary>
	/// Authenticates a crypto environment with a key
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to authenticate (see DESF_ constants)</param>
	/// <param name="KeyNoTag">Key number to use in authentication procedure (0..13 for Applications, 0x00 for Card master key)</param>
	/// <param name="Key">Key value (size must match the key type passed in KeyType: 16 bytes for _DES/_3K3DES, KeyType=24 bytes for _3K3DES)</param>
	/// <param name="KeyType">Type of encryption (see DESF_ constants)</param>
	/// <param name="Mode">Authentication mode (see DESF_ constants)</param>
	/// <returns></returns>
	public bool DESFire_Authenticate(int CryptoEnv, int KeyNoTag, byte[] Key, int KeyType, int Mode)
	{
		SimplePacket Command				= new SimplePacket(API_DESFIRE, 0x04);
		Command.Writer.WriteByte(CryptoEnv);
		Command.Writer.WriteByte(KeyNoTag);
		// The key is sent with an explicit length byte, followed by its type and mode. The length
		// must match the key type, for example DESF_KEYLEN_AES (16) or DESF_KEYLEN_3K3DES (24).
		Command.Writer.WriteByte(Key.Length);
		Command.Writer.WriteBytes(Key);
		Command.Writer.WriteByte(KeyType);
		Command.Writer.WriteByte(Mode);
		SimplePacket Response				= TXRX(Command);
		
		return Response.ReadBool();
	}
	//----
	public bool DESFire_Authenticate(int CryptoEnv, int KeyNoTag, int KeyIndex, int Mode)
	{
		// This overload passes a key index instead of key bytes and uses API number 255 rather
		// than API_DESFIRE. It sends the same fields apart from the key material and type.
		SimplePacket Command				= new SimplePacket(255, 0x01);
		Command.Writer.WriteByte(CryptoEnv);
		Command.Writer.WriteByte(KeyNoTag);
		Command.Writer.WriteByte(KeyIndex);
		Command.Writer.WriteByte(Mode);
		SimplePacket Response				= TXRX(Command);
		
		return Response.ReadBool();
	}
	
	//----
	/// <summary>
	/// returns the following key setting of the selected application: access rights, number of keys and key type. No authentication needed.
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to use for command/response encryption (see DESF_ constants)</param>
	/// <returns></returns>
	public TDESFireMasterKeySettings DESFire_GetKeySettings(int CryptoEnv)
	{
		SimplePacket Command			= new SimplePacket(API_DESFIRE, 0x05);
		Command.Writer.WriteByte(CryptoEnv);
		SimplePacket Response			= TXRX(Command);
		
		if(!Response.ReadBool())
			return null;
		return new TDESFireMasterKeySettings(Response.Reader);
	}

	//----
	/// <summary>
	/// Returns a list of existing file IDs in the selected application
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to use for command/response encryption (see DESF_ constants)</param>
	/// <returns></returns>
	public byte[] DESFire_GetFileIDs(int CryptoEnv)
	{
		SimplePacket Command			= new SimplePacket(API_DESFIRE, 0x06);
		Command.Writer.WriteByte(CryptoEnv);
		// Requests up to 255 file IDs.
		Command.Writer.WriteByte(255);
		SimplePacket Response			= TXRX(Command);
		
		if(!Response.ReadBool())
		{
			return null;
		}
		return Response.ReadBytes();
	}

	//----
	/// <summary>
	/// Returns the settings of the File with the given FileNo
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to use for command/response encryption (see DESF_ constants)</param>
	/// <param name="FileNo"></param>
	/// <returns></returns>
	public TDESFireFileSettings DESFire_GetFileSettings(int CryptoEnv, int FileNo)
	{
		SimplePacket Command			= new SimplePacket(API_DESFIRE, 0x07);
		Command.Writer.WriteByte(CryptoEnv);
		Command.Writer.WriteByte(FileNo);
		SimplePacket Response			= TXRX(Command);
		
		if(!Response.ReadBool())
		{
			return null;
		}
		// File settings arrive as a fixed 20-byte block. That is the same size that
		// TDESFireFileSettings.GetBytes produces.
		return new TDESFireFileSettings(Response.Reader.ReadBytes(20));
	}

	//----
	/// <summary>
	/// Read data from a file (irrespective of its type)
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to use for command/response encryption (see DESF_ constants)</param>
	/// <param name="FileNo">File Identifier Number <0x00..0x1F> </param>
	/// <param name="Offset"></param>
	/// <param name="Length"></param>
	/// <param name="CommSet">Communication settings (0=DESF_COMMMODE_PLAIN, 2=DESF_COMMMODE_MAC, 3=DESF_COMMMODE_CIPHERED)</param>
	/// <returns></returns>
	public byte[] DESFire_ReadData(int CryptoEnv, int FileNo, int Offset, int Length, int CommSet)
	{
		SimplePacket Command			= new SimplePacket(API_DESFIRE, 0x08);
		Command.Writer.WriteByte(CryptoEnv);
		Command.Writer.WriteByte(FileNo);
		// The offset is a 16-bit field, while the length below is a single byte. A read therefore
		// returns at most 255 bytes.
		Command.Writer.WriteUShort((ushort)Offset);
		Command.Writer.WriteByte(Length);
		Command.Writer.WriteByte(CommSet);
		SimplePacket Response			= TXRX(Command);
		
		if(!Response.ReadBool())
		{
			return null;
		}
		return Response.ReadBytes();
	}
	
	//----
	/// <summary>
	/// Writes data to a Standard File or a Backup File, does not change the contents in the PCD read buffer 
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to use for command/response encryption (see DESF_ constants)</param>
	/// <param name="FileNo">File Identifier Number <0x00..0x1F> </param>
	/// <param name="Offset"></param>
	/// <param name="Data"></param>
	/// <param name="CommSet">Communication settings (0=DESF_COMMMODE_PLAIN, 2=DESF_COMMMODE_MAC, 3=DESF_COMMMODE_CIPHERED)</param>
	/// <returns></returns>
	public bool DESFire_WriteData(int CryptoEnv, int FileNo, int Offset, byte[] Data, int CommSet)
	{
		SimplePacket Command			= new SimplePacket(API_DESFIRE, 0x09);
		Command.Writer.WriteByte(CryptoEnv);
		Command.Writer.WriteByte(FileNo);
		Command.Writer.WriteUShort((ushort)Offset);
		// The data length is one byte, so one write can carry at most 255 bytes.
		Command.Writer.WriteByte(Data.Length);
		Command.Writer.WriteBytes(Data);
		Command.Writer.WriteByte(CommSet);
		
		SimplePacket Response			= TXRX(Command);

		return Response.ReadBool();
	}
	
	//----
	/// <summary>
	/// Formats the real EEPROM of the PICC by erasing all SRAM and EEPROM, deleting all applications, files and content (very fast!)
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to use for command/response encryption (see DESF_ constants)</param>
	/// <returns></returns>
	public bool DESFire_FormatPICC(int CryptoEnv)
	{
		SimplePacket Command				= new SimplePacket(API_DESFIRE, 0x0F);
		Command.Writer.WriteByte(CryptoEnv);
		SimplePacket Response				= TXRX(Command);
		
		return Response.ReadBool();
	}

	//----
	/// <summary>
	/// Creates a data file with the preset FileNo and attributes (No authentication  is  needed). To create a file the targeted authentication level of the FileNo
	/// has to be authenticated. In other words the targeted FileNo has to be authenticated with the key that is allowed to create a file (10h if it is not specified
	/// otherwise, or the specific key that was chosen with KeyNo at application creation). Fails and returns with -1 if selected application does not exists or
	/// FileNo is already used.
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to use for command/response encryption (see DESF_ constants)</param>
	/// <param name="FileNo">File Identifier Number <0x00..0x1F> </param>
	/// <param name="FileSettings"></param>
	/// <returns></returns>
	public bool DESFire_CreateDataFile(int CryptoEnv, int FileNo, TDESFireFileSettings FileSettings)
	{
		SimplePacket Command			= new SimplePacket(API_DESFIRE, 0x10);
		Command.Writer.WriteByte(CryptoEnv);
		Command.Writer.WriteByte(FileNo);
		Command.Writer.WriteBytes(FileSettings.GetBytes());
		SimplePacket Response			= TXRX(Command);
		
		return Response.ReadBool();
	}

	//----
	/// <summary>
	/// Executes a data changing transaction.
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to use for command/response encryption (see DESF_ constants)</param>
	/// <returns></returns>
	public bool DESFire_CommitTransaction(int CryptoEnv)
	{
		SimplePacket Command			= new SimplePacket(API_DESFIRE, 0x14);
		Command.Writer.WriteByte(CryptoEnv);
		SimplePacket Response			= TXRX(Command);
		
		return Response.ReadBool();
	}

	//----
	/// <summary>
	/// Deletes a file from the selected MIFARE DESFire Application. Authentication with PICC master key or specific application key is necessary.
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to use for command/response encryption (see DESF_ constants)</param>
	/// <param name="FileNo"></param>
	/// <returns></returns>
	public bool DESFire_DeleteFile(int CryptoEnv, int FileNo)
	{
		SimplePacket Command			= new SimplePacket(API_DESFIRE, 0x13);
		Command.Writer.WriteByte(CryptoEnv);
		Command.Writer.WriteByte(FileNo);
		SimplePacket Response			= TXRX(Command);
		
		return Response.ReadBool();
	}
	#region Key Management

	//----
	/// <summary>
	/// Changes the access configuration of the currently selected MIFARE DESFire Application or the Master File Directory.
	/// Authentication with proper key (=AppMasterKey/PICCMasterKey) is necessary.
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to use for command/response encryption (see DESF_ constants)</param>
	/// <param name="MasterKeySettings"></param>
	/// <returns></returns>
	private bool DESFire_ChangeKeySettings(int CryptoEnv, TDESFireMasterKeySettings MasterKeySettings)
	{
		SimplePacket Command			= new SimplePacket(API_DESFIRE, 0x18);
		Command.Writer.WriteByte(CryptoEnv);
		Command.Writer.WriteBytes(MasterKeySettings.GetBytes());
		SimplePacket Response			= TXRX(Command);
		
		return Response.ReadBool();
	}

	//----
	/// <summary>
	/// Changes any key from the selected MIFARE DESFire Application. Authentication with the key to be changed (same KeyNo) is necessary.
	/// To change a key, first  authenticate  with  the  same key number. If you want to change all keys of the application, you need to start with key 0.
	/// After change of a key which is not the authentication key, the authentication status (authenticated) will remain; when the authentication key is changed,
	/// the authenticated state will be automatically revoked.
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to use for command/response encryption (see DESF_ constants)</param>
	/// <param name="KeyNo">number of key being changed</param>
	/// <param name="OldKey">Old key value of key being changed (for 3K3DES and AES only at CryptoEnv=0)</param>
	/// <param name="NewKey">New key value of key being changed</param>
	/// <param name="KeyVersion">New key version of new key (only for AES, 8-bit value for all other crypto methods)</param>
	/// <param name="MasterKeySettings"></param>
	/// <returns></returns>
	public bool DESFire_ChangeKey(int CryptoEnv, int KeyNo, byte[] OldKey, byte[] NewKey, byte KeyVersion, TDESFireMasterKeySettings MasterKeySettings)
	{
		SimplePacket Command			= new SimplePacket(API_DESFIRE, 0x19);
		Command.Writer.WriteByte(CryptoEnv);
		Command.Writer.WriteByte(KeyNo);
		// Each key is preceded by its own length byte, because the old and new keys may differ in
		// length.
		Command.Writer.WriteByte(OldKey.Length);
		Command.Writer.WriteBytes(OldKey);
		Command.Writer.WriteByte(NewKey.Length);
		Command.Writer.WriteBytes(NewKey);
		Command.Writer.WriteByte(KeyVersion);
		Command.Writer.WriteBytes(MasterKeySettings.GetBytes());
		SimplePacket Response			= TXRX(Command);
		
		return Response.ReadBool();
	}

	//----
	/// <summary>
	/// Sets a MIFARE tag to the default (factory) state, this means the key is set to zero anf the access rights are reset. Authentication with PICC master key is necessary.
	/// </summary>
	/// <param name="CryptoEnv">Crypto environment to use for command/response encryption (see DESF_ constants)</param>
	/// <param name="Key"></param>
	/// <param name="KeyVersion"></param>
	/// <returns></returns>
	public bool DESFire_SetDefaultKey(int CryptoEnv, byte[] Key, byte KeyVersion)
	{
		SimplePacket Command			= new SimplePacket(API_DESFIRE, 0x1D);
		Command.Writer.WriteByte(CryptoEnv);
		Command.Writer.WriteByte(Key.Length);
		Command.Writer.WriteBytes(Key);
		Command.Writer.WriteByte(KeyVersion);
		SimplePacket Response			= TXRX(Command);
		
		return Response.ReadBool();
	}
	#endregion
	
	[StructLayout(LayoutKind.Sequential)]
	public class TDESFireMasterKeySettings
	{
		public const int ALLOWCHANGEMASTERKEY		= 0x01;	
		public const int FREEDIRECTORYLIST			= 0x02;	
		public const int FREECREATEDELETE			= 0x04;	
		public const int CONFIGURATIONCHANGEABLE	= 0x08;	
		public int AccessRights;
		public int ChangeKeyAccessRights;
		public int NumberOfKeys;											// only for application master key
		public int KeyType;													// only for application master key
		
		//----
		public TDESFireMasterKeySettings(int AccessRights, int ChangeKeyAccessRights, int NumberOfKeys, int KeyType)
		{
			this.AccessRights			= AccessRights;
			this.ChangeKeyAccessRights	= ChangeKeyAccessRights;
			this.NumberOfKeys			= NumberOfKeys;
			this.KeyType				= KeyType;
		}
		//----
		public TDESFireMasterKeySettings(ByteListReader Reader)
		{
			// The first byte packs two nibbles: AccessRights in the low 4 bits and
			// ChangeKeyAccessRights in the high 4 bits. Example: 0x1B gives AccessRights 0xB and
			// ChangeKeyAccessRights 1.
			byte Byte					= Reader.ReadByte();
			AccessRights				= Byte & 0xF;
			ChangeKeyAccessRights		= Byte >> 4;
			NumberOfKeys				= Reader.ReadInt();											// only for application master key
			KeyType						= Reader.ReadInt();
		}
		//----
		public byte[] GetBytes()
		{
			List<byte> ByteList		= new List<byte>();
			ByteListWriter Writer		= new ByteListWriter(ByteList);
			
			// Inverse of the reading constructor. Each field must stay within 0..15 to survive the
			// nibble packing. Example: AccessRights 0xB and ChangeKeyAccessRights 1 give 0x1B.
			Writer.WriteByte(AccessRights | (ChangeKeyAccessRights<<4));
			Writer.WriteInt(NumberOfKeys);											// only for application master key
			Writer.WriteInt(KeyType);
			
			return Tools.CopyBytesFrom(ByteList);
		}
	}
	
	public class TDESFireFileSettings
	{
		public struct TDataFileSettings
		{
			public int FileSize;
		}
		
		public int FileType;
		public int CommSet;
		public int AccessRights;
		
		public TDataFileSettings DataFileSettings;
		
		//----
		public TDESFireFileSettings(byte[] Bytes)
		{
			// The read order must match GetBytes. Only the first 12 bytes are parsed, and the 12
			// trailing bytes are ignored.
			ByteArrayReader Reader		= new ByteArrayReader(Bytes);
			
			FileType					= Reader.ReadByte();
			CommSet						= Reader.ReadByte();
			AccessRights				= Reader.ReadUShort();
			DataFileSettings.FileSize	= Reader.ReadInt();
		}
		//----
		public TDESFireFileSettings(int FileType, int CommSet, int AccessRights, int FileSize)
		{
			this.FileType				= FileType;
			this.CommSet				= CommSet;
			this.AccessRights			= AccessRights;
			DataFileSettings.FileSize	= FileSize;
		}
		//----
		public byte[] GetBytes()
		{
			List<byte> ByteList			= new List<byte>();
			ByteListWriter Writer		= new ByteListWriter(ByteList);
			
			Writer.WriteByte(FileType);
			Writer.WriteByte(CommSet);
			Writer.WriteUShort((ushort)AccessRights);
			Writer.WriteInt(DataFileSettings.FileSize);
			// Three zero 32-bit words pad the block to 20 bytes: 1+1+2+4+12. This matches the
			// fixed size read back by DESFire_GetFileSettings.
			Writer.WriteInt(0);
			Writer.WriteInt(0);
			Writer.WriteInt(0);
			
			return Tools.CopyBytesFrom(ByteList);
		}
	}
	
	//-------
	public struct TDESFireTagInfo
	{
		public byte VendorID;
		public byte Type;
		public byte SubType;
		public byte VersionMajor;
		public byte VersionMinor;
		public uint StorageSize;
		public byte CommunicationProtocol;
	}
	
	//-------
	public struct TDESFireProdInfo
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
		private byte[] UID;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
		private byte[] ProdBatchNumber;
		private byte CalendarWeekOfProduction;
		private byte YearOfProduction;
	}
	
	public struct TDESFireVersion
	{
		public TDESFireTagInfo HWInfo;
		public TDESFireTagInfo SWInfo;
		public TDESFireProdInfo ProdInfo;
	}
	#endregion
	
	//-----------------------------------------------------------------------------------
	#region SP API: Simple Network Environment (SNEP)
	//----
	public bool SNEP_Init()
	{
		return TXRX(new SimplePacket(API_NFCSNEP, 0x00)).ReadBool();
	}

	//----
	public int SNEP_GetConnectionState()
	{
		return TXRX(new SimplePacket(API_NFCSNEP,0x01)).Reader.ReadByte();
	}

	//----
	public int SNEP_GetFragmentByteCount(int Direction)
	{
		SimplePacket Command	= new SimplePacket(API_NFCSNEP, 0x02);
		Command.Writer.WriteByte(Direction);
		// Fragment sizes are 16-bit, while the total message size used elsewhere is 32-bit.
		return TXRX(Command).Reader.ReadShort();
	}

	//----
	public bool SNEP_BeginMessage(int MsgByteCnt)
	{
		SimplePacket Command	= new SimplePacket(API_NFCSNEP, 0x03);
		// Announces the total message length as 32 bits. Fragments sent afterwards carry 16-bit
		// lengths each.
		Command.Writer.WriteInt(MsgByteCnt);
		return TXRX(Command).ReadBool();
	}

	//----
	public bool SNEP_SendMessageFragment(byte[] MsgFrag)
	{
		SimplePacket Command	= new SimplePacket(API_NFCSNEP, 0x04);
		Command.Writer.WriteShort(MsgFrag.Length);
		Command.Writer.WriteBytes(MsgFrag);
		return TXRX(Command).ReadBool();
	}

	//----
	public bool SNEP_TestMessage(out int MsgByteCnt)
	{
		SimplePacket Command	= new SimplePacket(API_NFCSNEP, 0x05);
		 
		SimplePacket Response	= TXRX(Command);

		if(!Response.ReadBool())
		{
			MsgByteCnt			= 0;
			return false;
		}
		
		// The message size is only present when the flag is true, so it must not be read
		// otherwise.
		MsgByteCnt				= Response.Reader.ReadInt();
		return true;
	}

	//----
	public bool SNEP_ReceiveMessageFragment(int FragByteCnt, out byte[] MsgFrag)
	{
		SimplePacket Command	= new SimplePacket(API_NFCSNEP, 0x06);
		 
		Command.Writer.WriteShort(FragByteCnt);
		
		SimplePacket Response	= TXRX(Command);
		
		if(!Response.ReadBool())
		{
			MsgFrag				= null;
			return false;
		}
		
		// The fragment comes back with a 16-bit length, which may be shorter than FragByteCnt.
		MsgFrag					= Response.ReadBytesShort();
		return true;
	}
	#endregion

	//-----------------------------------------------------------------------------------
	#region SP API: Mirror
	
	//----
	public enum MirrorState : int
	{
		IDLE		= 0,															// mirror was not yet used or failed 
		INIT,																	// prepare the flash of the TWN4 for storing Firm/Boot/App 
		/// <summary>
		/// These states reuse the MirrorObjectType values, so writing firmware reads back as 2 and
		/// writing the app as 3.
		/// </summary>
		WRITEFIRMWARE=(int)MirrorObjectType.FIRMWARE,							// writing Firmware to flash
		WRITEAPP	=(int)MirrorObjectType.APP,								// writing APP to flash
		FINISH		= 9,														// firmware, boot and app have been written to the TWN4. TWN4 will reboot now
		DONE		= 10														// mirroring has been successfully ended 
	}
	
	//----
	/// <summary>
	/// This function must be called regularly by the host to check the state of the update operation.
	/// </summary>
	public MirrorState Mirror_GetState()
	{
		SimplePacket Response = TXRX(new SimplePacket(API_MIRROR, 0x00));
		return (MirrorState)Response.Reader.ReadByte();
	}
	//----
	/// <summary>
	/// This function can be called by the host to start the mirroring chain.
	/// </summary>
	/// <returns></returns>
	public bool Mirror_Start()
	{
		SimplePacket Response = TXRX(new SimplePacket(API_MIRROR, 0x01));
		return Response.ReadBool();
	}
	//----
	public enum MirrorObjectType : int 
	{
		/// <summary>
		/// APP follows as 3. These values also fix the values of the MirrorState write states.
		/// </summary>
		FIRMWARE	= 2,
		APP,
	}
	//----
	/// <summary>
	/// This function must be called for each object type (Firmware, APP).
	/// </summary>
	/// <param name="Type"></param>
	/// <param name="ObjectSize"></param>
	/// <param name="FirmwareHeader"></param>
	/// <returns></returns>
	public bool Mirror_Init(MirrorObjectType Type, int ObjectSize, byte[] FirmwareHeader)
	{
		SimplePacket Command = new SimplePacket(API_MIRROR, 0x02);
		// The object type is sent as one byte, followed by the 32-bit total size and a header with
		// a 16-bit length prefix.
		Command.Writer.WriteByte((byte)Type);
		Command.Writer.WriteInt(ObjectSize);
		Command.Writer.WriteShort(FirmwareHeader.Length);
		Command.Writer.WriteBytes(FirmwareHeader);
		return TXRX(Command).ReadBool();
	}
	
	//----
	/// <summary>
	/// This function must be called for every firmware, boot and apllication update chunk.
	/// </summary>
	/// <param name="ObjectChunk"></param>
	/// <returns></returns>
	public bool Mirror_Write(byte[] ObjectChunk)
	{
		SimplePacket Command = new SimplePacket(API_MIRROR, 0x03);
		// Each chunk has a 16-bit length prefix, so a chunk holds at most 65535 bytes.
		Command.Writer.WriteShort(ObjectChunk.Length);
		Command.Writer.WriteBytes(ObjectChunk);
		return TXRX(Command).ReadBool();
	}
	//----
	/// <summary>
	/// This function must be called by the host when the last update chunk of the chain has been sent.
	/// </summary>
	/// <returns></returns>
	public bool Mirror_Finish()
	{
		SimplePacket Command = new SimplePacket(API_MIRROR, 0x04);
		return TXRX(Command).ReadBool();
	}
	#endregion
}
}
