/*
 * Holds the source text and optional exception for an error event; only the constructor sets those
 * two, while any holder can attach a custom name and description afterwards.
 */
using System;

#nullable enable

namespace WelroVo.DicomWeb
{
  public class ErrorEventArgs
  {
    private string source;
    private Exception? exceptionNotNull;
    private string? customErrorNameNotNull;
    private string? customErrorDiscriptionNotNull;

    public string Source { get { return this.source; } private set { this.source = value; } }

    public Exception? Exception { get { return this.exceptionNotNull; } private set { this.exceptionNotNull = value; } }

    /// <summary>
    /// Null until a caller assigns it, since the constructor never sets it.
    /// </summary>
    public string? CustomErrorName { get { return this.customErrorNameNotNull; } set { this.customErrorNameNotNull = value; } }

    public string? CustomErrorDiscription { get { return this.customErrorDiscriptionNotNull; } set { this.customErrorDiscriptionNotNull = value; } }

    /// <summary>
    /// The exception argument may be null.
    /// </summary>
    internal ErrorEventArgs(string source, Exception? exception)
    {
      this.source = source;
      Source = source;
      Exception = exception;
    }
  }
}
