using System;

namespace Dallatix {
  public class ConsoleLogger : LogDest {
    public ConsoleLogger() {
      NewLine = "\r\n";
    }
    public override void Write(string Text) {
      Console.Write(Text);
    }
  }
}
