namespace Dallatix {
  public abstract class LogDest {
    public string NewLine;
    public abstract void Write(string Text);
  }
}
