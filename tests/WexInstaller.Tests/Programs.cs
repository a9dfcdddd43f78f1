using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The programs share one display, the stand-ins' files and /usr/share, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WexInstaller.Tests
{
  /// <summary>
  /// Starts the built programs under Mono, as the README does, and answers their message boxes.
  /// </summary>
  internal static class Programs
  {
    private static readonly DirectoryInfo Output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
    public static readonly string Root = Output.Parent.Parent.Parent.Parent.Parent.FullName;

    /// <summary>
    /// A program's output folder, built in the same configuration as the tests.
    /// </summary>
    public static string Folder(string project)
    {
      return Path.Combine(Root, project, "bin", Output.Parent.Name, Output.Name);
    }

    public static Process Start(string exe, string arguments, Dictionary<string, string> environment)
    {
      var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false };
      foreach (var pair in environment) info.EnvironmentVariables[pair.Key] = pair.Value;
      return Process.Start(info);
    }

    public static void WaitForExit(Process process, int seconds = 60)
    {
      if (!process.WaitForExit(seconds * 1000))
      {
        process.Kill();
        Assert.True(false, "The program did not end by itself.");
      }
    }

    /// <summary>
    /// Waits for a window with that text (a message box's button is one) and presses a key.
    /// </summary>
    public static void PressWhenShown(string windowText, string key = "Return")
    {
      Assert.Equal(0, Run("timeout", "60 xdotool search --sync --name \"^" + windowText + "$\""));
      Thread.Sleep(500);
      Run("xdotool", "key " + key);
    }

    public static int Run(string file, string arguments)
    {
      var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
      process.StandardOutput.ReadToEnd();
      process.WaitForExit();
      return process.ExitCode;
    }

    /// <summary>
    /// Reads a file that another process writes, once it is there.
    /// </summary>
    public static string ReadWhenWritten(string path, int seconds = 20)
    {
      for (int i = 0; i < seconds * 10 && !File.Exists(path); i++) Thread.Sleep(100);
      Thread.Sleep(200);
      return File.Exists(path) ? File.ReadAllText(path) : null;
    }
  }
}
