/*
 * Central error reporting: exceptions and messages go to Trace with a fixed prefix and are
 * appended to Error.log in the user data folder. ShowException also shows them in a message box.
 * ShowException, ShowDebugException and TraceException run their body only when the shared
 * WPFContext reports IsSynchronized; otherwise they pass a call to themselves to its Invoke.
 * GetExceptionText formats exceptions for display, with special handling for
 * MeldeRix.InteropException and its ExceptionStack entries. GenericEventArgs carries a sender and
 * an argument array with typed accessors.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.IO;
using MeldeRix;


namespace DentalCAM.Utils
{
  public static class ExceptionHandler
  {
    #region Fields

    /// <summary>
    /// Set once at type load from ApplicationInfo.UserDataPath.
    /// </summary>
    private static string errorLogFileName = ApplicationInfo.UserDataPath + "\\Error.log";
    /// <summary>
    /// Routing object shared by every context-aware method in this class.
    /// </summary>
    private static readonly WPFContext context = new WPFContext();

    #endregion

    #region Properties

    /// <summary>
    /// Owner for message boxes; filled from the application's main window the first time a box
    /// needs one.
    /// </summary>
    public static Window ParentWindow { get; set; }

    #endregion

    #region Methods

    public static void ShowException(Exception exception)
    {
      if (context.IsSynchronized)
      {
        // LogException returns true whenever the log file name is set, even if writing failed. In
        // that case the dialog shows messages without stack traces.
        bool showStackTrace = !LogException(exception);
        var message = GetExceptionText(exception, showStackTrace); 
        if ( ParentWindow == null )
        {
          ParentWindow = Application.Current.MainWindow;
        }
        MessageBox.Show(ParentWindow, message, "Error!", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
      }
      else
      {
        context.Invoke(new Action(() => ShowException(exception)));
      }
    }

    /// <summary>
    /// Logs only; no dialog is shown.
    /// </summary>
    public static void ShowDebugException(Exception exception)
    {
      if (context.IsSynchronized)
      {
        LogException(exception);
      }
      else
      {
        context.Invoke(new Action(() => ShowDebugException(exception)));
      }
    }

    public static void TraceMessage(string message, params object[] args)
    {
      // string.Format throws on malformed placeholders. The text goes to Trace and also to the log
      // as the message of a new Exception.
      string traceMessage = string.Format(message, args);
      InternalTraceMessage(traceMessage);
      LogException(new Exception(traceMessage));
    }

    /// <summary>
    /// Runs on the calling thread without context routing. If the main window cannot be read, the
    /// box is shown without an owner.
    /// </summary>
    public static void ShowMessage(string message, params object[] args)
    {
      if (ParentWindow == null)
      {
        try { ParentWindow = System.Windows.Application.Current.MainWindow; }
        catch { }
      }

      if (ParentWindow != null)
      {
        MessageBox.Show(ParentWindow, string.Format(message, args), "Message!", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
      }
      else
      {
        MessageBox.Show(string.Format(message, args), "Message!", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
      }
    }

    public static void TraceException(Exception exception)
    {
      if (context.IsSynchronized)
      {
        bool showStackTrace = !LogException(exception);
        InternalTraceMessage(GetExceptionText(exception, showStackTrace));
      }
      else
      {
        context.Invoke(new Action(() => TraceException(exception)));
      }
    }

    /// <summary>
    /// Builds display text. For an InteropException it uses GetInteropExceptionText and, with stack
    /// traces, adds one arrow line per stack entry plus the full ToString. For any other exception
    /// it starts with the message or ToString and appends each inner exception in turn.
    /// </summary>
    public static string GetExceptionText(Exception exception, bool includeStackTrace)
    {
      // extract exception text recursively
      string text = string.Empty;

      if (exception as MeldeRix.InteropException != null)
      {
        var interopException = exception as MeldeRix.InteropException;
        text = GetInteropExceptionText(interopException);

        if (includeStackTrace)
        {
          foreach (var item in interopException.ExceptionStack)
          {
            string errorText = item.Item2;
            // Makes sure each arrow entry starts on its own line.
            if (!text.EndsWith("\r\n"))
            {
              text += "\r\n"; 
            }
            text += "    -> " + errorText + "\r\n";
          }
          text += "\r\nFull Message:\r\n" + exception.ToString();
        }
      }
      else
      {
        text = (includeStackTrace) ? exception.ToString() : exception.Message;
        // Example without stack traces, outer "A" wrapping "B": the result is "A", a blank line,
        // then "Inner Exception: B". Inner interop exceptions use their expanded text.
        while (exception.InnerException != null)
        {
          string innerExceptionText = exception.InnerException.Message;
          var innerInteropException = exception.InnerException as MeldeRix.InteropException;
          if ( innerInteropException != null)
          {
            innerExceptionText = GetInteropExceptionText(innerInteropException);
          }
          text += string.Format("\r\n\r\nInner Exception: {0}", includeStackTrace ? exception.InnerException.ToString() : innerExceptionText);
          exception = exception.InnerException;
        }
      }

      return text;
    }

    /// <summary>
    /// Appends a colon, a newline and each stack entry's text to the message. With entries "x" and
    /// "y", message "M" becomes "M:\nx:\ny". Any exception while reading falls back to the plain
    /// message.
    /// </summary>
    public static string GetInteropExceptionText(InteropException interopException)
    {
      var exceptionText = interopException.Message;
      try
      {
        int code = interopException.ErrorCode;
        var stackMessage = interopException.Message;
        foreach (var item in interopException.ExceptionStack)
        {
          int intInteropCode = item.Item1;
          stackMessage += ":\n";
          stackMessage += item.Item2;
        }
        exceptionText = stackMessage;
      }
      catch
      {
      }
      return exceptionText;
    }

    public static bool LogMessage(string message)
    {
      InternalTraceMessage(message);
        // Adds a day.month.year timestamp prefix, and a line break unless the text already ends
        // with one.
        message = DateTime.Now.ToString("[dd.MM.yyyy HH:mm:ss] ") + message;
        if (!message.EndsWith("\n"))
            message += "\r\n";
        // Returns true once a log file name is set, whatever happened during the write; directory
        // and write errors are swallowed.
        bool logged = false;
        try
        {
            if (!String.IsNullOrEmpty(errorLogFileName))
            {
                try
                {
                    // create directory if it doesn't exist
                    string errorLogDir = Path.GetDirectoryName(errorLogFileName);
                    if (!String.IsNullOrWhiteSpace(errorLogDir) && !Directory.Exists(errorLogDir))
                    {
                        Directory.CreateDirectory(errorLogDir);
                    }

                    // always try to write exception to file
                    File.AppendAllText(errorLogFileName, message);
                }
                catch
                {
                }

                logged = true;
            }
        }
        catch
        {
        }
        return logged;
    }

    /// <summary>
    /// Same flow as LogMessage, but writes the full exception chain from
    /// ExceptionToStringRecursive; Trace gets the plain ToString.
    /// </summary>
    private static bool LogException(Exception exception)
    {
      InternalTraceMessage(exception.ToString());
      bool logged = false;
      try
      {
        if (!String.IsNullOrEmpty(errorLogFileName))
        {
          try
          {
            // create directory if it doesn't exist
                string errorLogDir = Path.GetDirectoryName(errorLogFileName);
                if (!String.IsNullOrWhiteSpace(errorLogDir) && !Directory.Exists(errorLogDir))
                {
                    Directory.CreateDirectory(errorLogDir);
                }

            // always try to write exception to file
            File.AppendAllText(errorLogFileName, ExceptionToStringRecursive(exception) + "\r\n");
          }
          catch
          {
          }

          logged = true;
        }
      }
      catch
      {
      }
      return logged;
    }

    /// <summary>
    /// Each level of the inner chain gets its own timestamp and full ToString, recursing until
    /// InnerException is null.
    /// </summary>
    private static string ExceptionToStringRecursive(Exception exception)
    {
      string text = DateTime.Now.ToString("[dd.MM.yyyy HH:mm:ss]") + " " + exception.ToString();
      if (exception.InnerException != null)
      {
        text += string.Format("\r\n\r\nInner Exception:\r\n{0}", ExceptionToStringRecursive(exception.InnerException));
      }

      return text;
    }

    private static void InternalTraceMessage(string message)
    {
      Trace.WriteLine("DentalCAM - " + message);
    }

    #endregion
  }

  /// <summary>
  /// Lets any exception be traced with exception.TraceException().
  /// </summary>
  public static class ExceptionExtensions
  {
    public static void TraceException(this Exception exception)
    {
      ExceptionHandler.TraceException(exception);
    }
  }

  /// <summary>
  /// Event data holding the sender and an open argument list read by position.
  /// </summary>
  public class GenericEventArgs : EventArgs
  {
    public object Sender { get; set; }
    public object[] Args { get; set; }

    public GenericEventArgs(object sender, params object[] args)
    {
      Sender = sender;
      Args = args;
    }

    /// <summary>
    /// Reference-type variant: returns true for any index in range, even when the item is not a T;
    /// in that case arg is null. Example: with Args {"a", 5}, TryGetArg&lt;string&gt;(1, ...)
    /// returns true and gives null.
    /// </summary>
    public bool TryGetArg<T>(int index, out T arg) where T : class
    {
      if (0 <= index && index < Args.Length)
      {
        arg = Args[index] as T;
        return true;
      }
      arg = null;
      return false;
    }

    /// <summary>
    /// Value-type twin: true only when the item at index is a T.
    /// </summary>
    public bool TryGetArg<T>(int index, out T? arg) where T : struct
    {
      if (0 <= index && index < Args.Length && Args[index] is T value)
      {
        arg = value;
        return true;
      }
      arg = null;
      return false;
    }
  }
}
