/*
 * Appends each piece of written text to the named file, opening and closing it on every call and
 * silently ignoring any failure.
 */
using System.IO;

namespace Dallatix {
  public class FileLogger : LogDest {

    private string FileName;

    public FileLogger(string FileName) {
      NewLine = "\r\n";
      this.FileName = FileName;
    }

    public override void Write(string Text) {
      try {
        StreamWriter sw = File.AppendText(FileName);
        sw.Write(Text);
        sw.Close();
      }
      catch {
      }
    }

  }
}
