using System;
using System.Collections.Generic;

namespace Dallatix
{
    /// <summary>
    /// Messages exchanged with the crypto server. On the wire a message is its fields as ByteWriter
    /// writes them: strings with their length, bytes after a 32-bit count.
    /// </summary>
    public class CryptoProtocol
    {
        public class CalcHashCommand
        {
            public string WSName;
            public string UserDomain;
            public string UserName;
            public byte[] Bytes;

            public CalcHashCommand(string WSName, string UserDomain, string UserName, byte[] Bytes)
            {
                this.WSName = WSName;
                this.UserDomain = UserDomain;
                this.UserName = UserName;
                this.Bytes = Bytes;
            }

            public CalcHashCommand(ByteReader Reader)
            {
                WSName = Reader.ReadString();
                UserDomain = Reader.ReadString();
                UserName = Reader.ReadString();
                Bytes = Reader.ReadBytes(Reader.ReadInt());
            }

            public void Write(ByteWriter Writer)
            {
                Writer.WriteString(WSName);
                Writer.WriteString(UserDomain);
                Writer.WriteString(UserName);
                Writer.WriteInt(Bytes.Length);
                Writer.WriteBytes(Bytes);
            }
        }

        /// <summary>
        /// Error 0 means Hash holds the result; otherwise Message tells why there is none.
        /// </summary>
        public class CalcHashResult
        {
            public int Error;
            public string Message;
            public byte[] Hash;

            public CalcHashResult(int Error, string Message, byte[] Hash)
            {
                this.Error = Error;
                this.Message = Message;
                this.Hash = Hash;
            }

            public CalcHashResult(ByteReader Reader)
            {
                Error = Reader.ReadInt();
                Message = Reader.ReadString();
                Hash = Reader.ReadBytes(Reader.ReadInt());
            }

            public void Write(ByteWriter Writer)
            {
                Writer.WriteInt(Error);
                Writer.WriteString(Message);
                Writer.WriteInt(Hash.Length);
                Writer.WriteBytes(Hash);
            }
        }
    }

    /// <summary>
    /// Client of the crypto server, which signs app code for the TWN4.
    /// </summary>
    public class CryptoClient
    {
        private class ConnectionReader : ByteReader
        {
            private StreamConnection Conn;

            public ConnectionReader(StreamConnection Conn)
            {
                this.Conn = Conn;
            }

            protected override byte LoReadByte()
            {
                return Conn.ReadByte();
            }
        }

        private StreamConnection Conn;

        public CryptoClient(StreamConnection Conn)
        {
            this.Conn = Conn;
        }

        public CryptoProtocol.CalcHashResult CalcHash(CryptoProtocol.CalcHashCommand Command)
        {
            ByteListWriter Writer = new ByteListWriter(new List<byte>());
            Command.Write(Writer);
            Conn.WriteBytes(Writer.GetByteArray());
            return new CryptoProtocol.CalcHashResult(new ConnectionReader(Conn));
        }
    }
}
