/*
 * Runs the built updater against a package made with wixl and served over HTTP from the test's
 * folder. UpdaterTestsBase builds the package and an environment whose PATH finds the stubs
 * folder's msiexec first; that msiexec logs its arguments to MSIEXEC_STUB_LOG. The tests check
 * that log for the downloaded file's hash, or check that it was never written. One test calls the
 * form's private CheckMsiFile through reflection instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using WexInstallerUpdater;
using Xunit;

namespace WexInstaller.Tests
{
  /// <summary>
  /// A folder with a small package in it, and the updater's environment, with msiexec's stand-in.
  /// </summary>
  public abstract class UpdaterTestsBase
  {
    protected readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    protected readonly Dictionary<string, string> _environment = new Dictionary<string, string>();
    protected readonly string _package;

    protected UpdaterTestsBase()
    {
      Directory.CreateDirectory(_folder);
      _package = Programs.BuildPackage(_folder);
      // PATH is colon-separated under Mono on Linux. Putting the stubs folder first makes the
      // updater's msiexec call reach the program in it.
      _environment["PATH"] = Path.Combine(Programs.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
      _environment["MSIEXEC_STUB_LOG"] = Path.Combine(_folder, "msiexec.log");
    }

    protected Process StartUpdater(string arguments)
    {
      return Programs.Start(Path.Combine(Programs.Folder("002_WexInstallerUpdater"), "WexInstallerUpdater.exe"), arguments, _environment);
    }
  }

  public class UpdaterTests : UpdaterTestsBase, IDisposable
  {
    private const int Port = 8731;
    private readonly Process _server;

    public UpdaterTests()
    {
      // Python's http.server serves the folder holding sample.msi on loopback. StartServer returns
      // once the port accepts a connection.
      _server = Programs.StartServer("-m http.server " + Port + " --bind 127.0.0.1 --directory " + _folder, Port);
    }

    public void Dispose()
    {
      _server.Kill();
    }

    [Fact]
    public void DownloadsClosesInstallerChecksHashAndRunsMsiexec()
    {
      // A process under the installer's name, which the updater must end before it installs.
      string installer = Path.Combine(_folder, "MySQLInstaller");
      File.Copy("/bin/sleep", installer);
      Programs.Run("chmod", "+x " + installer);
      var running = Process.Start(installer, "300");

      var updater = StartUpdater("http://127.0.0.1:" + Port + "/sample.msi " + MainForm.GetShaHash(_package) + " false");
      Programs.WaitForExit(updater);

      // The sleeping copy would run for 300 seconds, so exiting within 5 shows the updater ended
      // it.
      Assert.True(running.WaitForExit(5000));
      string arguments = Programs.ReadWhenWritten(_environment["MSIEXEC_STUB_LOG"]);
      Assert.StartsWith("/i ", arguments);
      // Substring(3) drops "/i " and Trim drops the newline, leaving the downloaded file's path,
      // whose hash must equal the package's.
      Assert.Equal(MainForm.GetShaHash(_package), MainForm.GetShaHash(arguments.Substring(3).Trim()));
    }

    [Fact]
    public void WrongHashStopsBeforeMsiexec()
    {
      var updater = StartUpdater("http://127.0.0.1:" + Port + "/sample.msi 0123456789ABCDEF0123456789ABCDEF01234567 false");
      // The hash mismatch is shown in a message box that must be answered before the updater
      // exits.
      Programs.PressWhenShown("OK");
      Programs.WaitForExit(updater);
      Assert.False(File.Exists(_environment["MSIEXEC_STUB_LOG"]));
    }

    [Fact]
    public void NoArgumentExitsWithMinusOne()
    {
      var updater = StartUpdater("");
      Programs.WaitForExit(updater);
      // The updater's -1 reaches the test as an 8-bit exit status: -1 & 0xFF is 255.
      Assert.Equal(255, updater.ExitCode);
    }

    [Fact]
    public void CheckMsiFileGivesTheServersMessageOrABadDownload()
    {
      // CheckMsiFile reads only its argument, so the form's constructor, which starts a download, is skipped.
      var form = FormatterServices.GetUninitializedObject(typeof(MainForm));
      var check = typeof(MainForm).GetMethod("CheckMsiFile", BindingFlags.Instance | BindingFlags.NonPublic);
      Func<string, Exception> checkFile = path => (Exception)check.Invoke(form, new object[] { path });

      Assert.Null(checkFile(_package));
      string file = Path.Combine(_folder, "answer");
      File.WriteAllText(file, "<error>\n<message>Some text</message>\n</error>");
      Assert.Equal("Some text", checkFile(file).Message);
      File.WriteAllText(file, "<error><code>1</code></error>");
      Assert.Equal("Unknown error.", checkFile(file).Message);
      // A 300-character message is not taken as the server's answer, so the file counts as a bad
      // download.
      File.WriteAllText(file, "<error><message>" + new string('x', 300) + "</message></error>");
      Assert.Equal("Bad download. Temp file removed. Please try again.", checkFile(file).Message);
    }
  }
}
