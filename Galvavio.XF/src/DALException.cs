using System;

namespace Galvavio.XF {
  /// <summary>
  /// The exception that is thrown when a DAL function fails.
  /// </summary>
  public class DALException : Exception
  {
    /// <summary>
    /// Creates a new instance of the <see cref="DALException"/> class.
    /// </summary>
    /// <param name="message">The text explaining the error.</param>
    public DALException(string message) : base(message) { }
  }
}
