using System;

namespace Dallatix {
  public abstract class Connection {

    public Logger Log;
    public abstract void Open();
    public abstract void Close();
    public abstract bool IsOpen { get; }
    public Connection() {
      Log = new Logger();
    }
    public virtual void StartBootloader() {
      throw new ApplicationException("Not implemented!");
    }
    public virtual void AskVersion() {
      throw new ApplicationException("Not implemented!");
    }
  }
}
