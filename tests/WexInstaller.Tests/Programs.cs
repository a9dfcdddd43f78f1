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
        Assert.Fail("The program did not end by itself.");
      }
    }

    /// <summary>
    /// Waits for a window with that text (a message box's button is one) and presses a key.
    /// </summary>
    public static void PressWhenShown(string windowText, string key = "Return")
    {
      WaitForWindow(windowText);
      Thread.Sleep(500);
      Run("xdotool", "key " + key);
    }

    /// <summary>
    /// Builds a small package whose Manufacturer is set, with wixl.
    /// </summary>
    public static string BuildPackage(string folder)
    {
      File.WriteAllText(Path.Combine(folder, "readme.txt"), "sample");
      File.WriteAllText(Path.Combine(folder, "sample.wxs"), @"<?xml version='1.0'?>
<Wix xmlns='http://schemas.microsoft.com/wix/2006/wi'>
  <Product Id='*' Name='Sample' Manufacturer='Sample Maker' Version='1.0.0' Language='1033' UpgradeCode='11111111-2222-3333-4444-555555555555'>
    <Package InstallerVersion='200' Compressed='yes' />
    <Media Id='1' Cabinet='sample.cab' EmbedCab='yes' />
    <Directory Id='TARGETDIR' Name='SourceDir'><Directory Id='INSTALLDIR' Name='Sample'>
      <Component Id='Readme' Guid='*'><File Id='Readme' Source='readme.txt' /></Component>
    </Directory></Directory>
    <Feature Id='Main' Level='1'><ComponentRef Id='Readme' /></Feature>
  </Product>
</Wix>");
      string package = Path.Combine(folder, "sample.msi");
      Assert.Equal(0, Run("wixl", "-o \"" + package + "\" \"" + Path.Combine(folder, "sample.wxs") + "\""));
      return package;
    }

    /// <summary>
    /// Starts a Python script or module that serves HTTP on 127.0.0.1 and waits until it answers.
    /// </summary>
    public static Process StartServer(string arguments, int port)
    {
      var server = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false, RedirectStandardError = true });
      server.ErrorDataReceived += (sender, e) => { };
      server.BeginErrorReadLine();
      for (int i = 0; i < 100; i++)
      {
        try
        {
          new System.Net.Sockets.TcpClient("127.0.0.1", port).Close();
          return server;
        }
        catch (System.Net.Sockets.SocketException)
        {
          Thread.Sleep(100);
        }
      }
      server.Kill();
      throw new InvalidOperationException("The server did not start.");
    }

    /// <summary>
    /// Waits up to a minute for a window with that text.
    /// </summary>
    public static void WaitForWindow(string windowText)
    {
      Assert.Equal(0, Run("timeout", "60 xdotool search --sync --name \"^" + windowText + "$\""));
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
