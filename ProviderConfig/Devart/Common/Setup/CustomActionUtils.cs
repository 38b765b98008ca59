using System;
using System.Globalization;
using System.IO;

namespace Devart.Common.Setup
{
  /// <summary>
  /// Comparison and error reporting for the setup tools. The tools run unattended, so messages go
  /// to a log file or to standard error, never to a message box.
  /// </summary>
  static class CustomActionUtils
  {
    public static int CompareInvariant(string strA, string strB, bool ignoreCase)
    {
      return string.Compare(strA, strB, ignoreCase, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes the exception, and the hypothesis of a CustomActionException, to standard error.
    /// </summary>
    /// <returns>true when the error was written.</returns>
    public static bool WriteError(string productName, string actionName, Exception ex)
    {
      try
      {
        Console.Error.WriteLine("{0}: {1} failed: {2}", productName, actionName, ex);
        CustomActionException customEx = ex as CustomActionException;
        if (customEx != null && !string.IsNullOrEmpty(customEx.Hypothesis))
          Console.Error.WriteLine("Hypothesis: " + customEx.Hypothesis);
        return true;
      }
      catch (IOException)
      {
        return false;
      }
    }

    public static void ShowMessage(string message, bool writeToLog, string logFile)
    {
      if (writeToLog && !string.IsNullOrEmpty(logFile))
        File.AppendAllText(logFile, message + Environment.NewLine);
      else
        Console.Error.WriteLine(message);
    }
  }
}
