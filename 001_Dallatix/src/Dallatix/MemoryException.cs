using System;

namespace Dallatix {
  /// <summary>
  /// Marks errors raised by memory handling; it adds nothing to ApplicationException.
  /// </summary>
  public class MemoryException : ApplicationException {
    public MemoryException(string Message)
      : base(Message) {
    }
  }
}
