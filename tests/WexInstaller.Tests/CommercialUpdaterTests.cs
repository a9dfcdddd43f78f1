/*
 * Runs the updater end to end against a local support site script that serves zips built in the
 * constructor: one holds the package in a sub folder and one holds no package. Each test signs in
 * through the credentials dialog by sending keys. It then checks the arguments that msiexec
 * logged, or that none were logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using WexInstallerUpdater;
using Xunit;
using Compression = System.IO.Compression;

namespace WexInstaller.Tests
{
  public class CommercialUpdaterTests : UpdaterTestsBase, IDisposable
  {
    private readonly Process _site;

    public CommercialUpdaterTests()
    {
      using (var zip = Compression.ZipFile.Open(Path.Combine(_folder, "package.zip"), Compression.ZipArchiveMode.Create))
      {
        Compression.ZipFileExtensions.CreateEntryFromFile(zip, _package, "sub/sample.msi");
      }
      using (var zip = Compression.ZipFile.Open(Path.Combine(_folder, "nopackage.zip"), Compression.ZipArchiveMode.Create))
      {
        Compression.ZipFileExtensions.CreateEntryFromFile(zip, Path.Combine(_folder, "readme.txt"), "readme.txt");
      }
      _site = Programs.StartServer(Path.Combine(Programs.Root, "stubs", "support_site.py") + " alice secret " + _folder, 80);
    }

    public void Dispose()
    {
      _site.Kill();
    }

    private Process StartSignedIn(string zip)
    {
      // The updater's arguments are the zip's address, the SHA hash of the package the extracted
      // file is compared with, and true.
      var updater = StartUpdater("http://127.0.0.1/" + zip + " " + MainForm.GetShaHash(_package) + " true");
      Programs.WaitForWindow("MOS Credentials");
      Programs.Run("xdotool", "type alice");
      Programs.Run("xdotool", "key Tab");
      Programs.Run("xdotool", "type secret");
      // Authenticate, then OK, which is enabled only once the sign-in has succeeded.
      Programs.Run("xdotool", "key Tab space");
      Programs.PressWhenShown("MySQL Login was successful", "Tab space");
      return updater;
    }

    [Fact]
    public void SignsInDownloadsWithTheCookieAndInstallsThePackageFromTheZip()
    {
      var updater = StartSignedIn("package.zip");
      Programs.WaitForExit(updater);
      string arguments = Programs.ReadWhenWritten(_environment["MSIEXEC_STUB_LOG"]);
      // The package is extracted under the temp folder with the zip's sub folder kept, and its
      // path follows /i. Substring(3) drops "/i " and Trim drops the newline before the hash is
      // taken.
      Assert.StartsWith("/i " + Path.GetTempPath(), arguments);
      Assert.EndsWith("/sub/sample.msi\n", arguments);
      Assert.Equal(MainForm.GetShaHash(_package), MainForm.GetShaHash(arguments.Substring(3).Trim()));
    }

    [Fact]
    public void ZipWithoutPackageShowsTheErrorAndInstallsNothing()
    {
      var updater = StartSignedIn("nopackage.zip");
      while (Programs.Run("xdotool", "search --name \"^MOS Credentials$\"") == 0) System.Threading.Thread.Sleep(200);
      Programs.PressWhenShown("OK");
      Programs.WaitForExit(updater);
      Assert.False(File.Exists(_environment["MSIEXEC_STUB_LOG"]));
    }

    [Fact]
    public void AuthenticateMosUserKeepsTheSessionCookieOfTheRightPairOnly()
    {
      using (var dialog = new MyOracleSupportCredentialsDialog())
      {
        Assert.True(dialog.AuthenticateMosUser("alice", "secret"));
        Assert.Equal(1, dialog.MosCookies.Count);
        var download = (HttpWebRequest)WebRequest.Create("http://127.0.0.1/package.zip");
        download.CookieContainer = dialog.MosCookies;
        // GetResponse throws on an error status, so getting past it shows the site accepted the
        // kept cookie.
        download.GetResponse().Close();

        Assert.False(dialog.AuthenticateMosUser("alice", "other"));
        Assert.Equal(0, dialog.MosCookies.Count);
      }
    }
  }
}
