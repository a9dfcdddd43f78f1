using System;
using System.IO;

namespace WexInstaller.Core
{
  public static class Logger
  {
    /// <summary>
    /// The log file, in the user's temp folder.
    /// </summary>
    private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "WexInstaller.log");

    /// <summary>
    /// Appends the time, the exception's type, message and stack trace to the log file.
    /// </summary>
    public static void LogException(Exception e)
    {
      File.AppendAllText(LogFile, string.Format("{0:u} {1}: {2}{3}{4}{3}", DateTime.Now, e.GetType().FullName, e.Message, Environment.NewLine, e.StackTrace));
    }
  }
}
