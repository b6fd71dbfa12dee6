using System;
using System.Collections.Generic;

namespace Dallatix
{
    /// <summary>
    /// Sends log text to every destination added, and on to every Logger added; it starts with
    /// none.
    /// </summary>
    public class Logger
    {
        public string NewLine;
        private List<LogDest> Dests;
        private List<Logger> Loggers;

        public Logger()
        {
            NewLine = "\r\n";
            Dests = new List<LogDest>();
            Loggers = new List<Logger>();
        }

        public void AddLogger(LogDest Dest)
        {
            Dests.Add(Dest);
        }

        public void AddLogger(Logger Log)
        {
            Loggers.Add(Log);
        }

        public void Write(string Text)
        {
            foreach (LogDest Dest in Dests)
                Dest.Write(Text);
            foreach (Logger Log in Loggers)
                Log.Write(Text);
        }

        public void Write(string Format, params object[] Args)
        {
            Write(String.Format(Format, Args));
        }

        public void WriteLine()
        {
            WriteLine("");
        }

        /// <summary>
        /// Each destination ends the line with its own NewLine.
        /// </summary>
        public void WriteLine(string Text)
        {
            foreach (LogDest Dest in Dests)
                Dest.Write(Text + Dest.NewLine);
            foreach (Logger Log in Loggers)
                Log.WriteLine(Text);
        }

        public void WriteLine(string Format, params object[] Args)
        {
            WriteLine(String.Format(Format, Args));
        }

        public void HexDump(byte[] Bytes, int BytesPerLine)
        {
            for (int Offset = 0; Offset < Bytes.Length; Offset += BytesPerLine)
                WriteLine(Offset.ToString("X4") + ": " + Tools.ConvBytesToHexStringWithSpace(Bytes, Offset, Math.Min(BytesPerLine, Bytes.Length - Offset)));
        }
    }
}
