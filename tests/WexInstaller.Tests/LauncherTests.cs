/*
 * Runs the launcher in upgrade mode over an older installation laid out on disk and checks the
 * outcome. MakeOldInstallation writes a product list, found through MSI_STUB_PRODUCTS, and an old
 * cache folder tree. AssertUpgraded checks that the caches were merged into the new folder, the
 * related products were removed from the list and the installer was started with the launcher's
 * arguments. The shared application-data folder is cleared before and after each test, since the
 * launcher works there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace WexInstaller.Tests
{
  public class LauncherTests : IDisposable
  {
    private const string UpgradeCode = "{87973E15-B594-4EC5-B80F-6BBF4623E7C4}";
    private const string ProductA = "{AAAAAAAA-1111-2222-3333-444444444444}";
    private const string ProductB = "{BBBBBBBB-1111-2222-3333-444444444444}";
    private static readonly string MySqlFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MySQL");
    private static readonly string OldHome = Path.Combine(MySqlFolder, "MySQL Installer");
    private static readonly string NewCache = Path.Combine(MySqlFolder, "MySQL Installer for Windows", "Product Cache");

    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly Dictionary<string, string> _environment = new Dictionary<string, string>();

    public LauncherTests()
    {
      Directory.CreateDirectory(_folder);
      _environment["MSI_STUB_PRODUCTS"] = Path.Combine(_folder, "products.txt");
      _environment["INSTALLER_STUB_LOG"] = Path.Combine(_folder, "installer.log");
      // Leftovers from an earlier run would make the cache assertions pass or fail on their own.
      if (Directory.Exists(MySqlFolder)) Directory.Delete(MySqlFolder, true);
    }

    public void Dispose()
    {
      if (Directory.Exists(MySqlFolder)) Directory.Delete(MySqlFolder, true);
    }

    private void MakeOldInstallation(params string[] products)
    {
      var lines = new List<string>();
      // Each product goes on its own line under UpgradeCode. The last line, under another code,
      // must be left alone by the upgrade.
      foreach (var product in products) lines.Add(UpgradeCode + " " + product);
      lines.Add("{CCCCCCCC-1111-2222-3333-444444444444} {DDDDDDDD-1111-2222-3333-444444444444}");
      File.WriteAllLines(_environment["MSI_STUB_PRODUCTS"], lines);
      Directory.CreateDirectory(Path.Combine(OldHome, "GPL", "Product Cache", "sub"));
      Directory.CreateDirectory(Path.Combine(OldHome, "Commercial", "Product Cache"));
      Directory.CreateDirectory(NewCache);
      File.WriteAllText(Path.Combine(OldHome, "GPL", "Product Cache", "gpl.msi"), "gpl");
      File.WriteAllText(Path.Combine(OldHome, "Commercial", "Product Cache", "commercial.msi"), "commercial");
      // The new cache already holds an older gpl.msi, so the upgrade has to overwrite it rather
      // than skip it.
      File.WriteAllText(Path.Combine(NewCache, "gpl.msi"), "older");
    }

    private void AssertUpgraded()
    {
      Assert.Equal("gpl", File.ReadAllText(Path.Combine(NewCache, "gpl.msi")));
      Assert.Equal("commercial", File.ReadAllText(Path.Combine(NewCache, "commercial.msi")));
      // Files of both old caches are copied but the sub folder is not, and the old home is deleted
      // afterwards.
      Assert.False(Directory.Exists(Path.Combine(NewCache, "sub")));
      Assert.False(Directory.Exists(OldHome));
      Assert.Equal(new[] { "{CCCCCCCC-1111-2222-3333-444444444444} {DDDDDDDD-1111-2222-3333-444444444444}" }, File.ReadAllLines(_environment["MSI_STUB_PRODUCTS"]));
      // The installer is started with the launcher's own arguments.
      Assert.Equal("--mode upgrade\n", Programs.ReadWhenWritten(_environment["INSTALLER_STUB_LOG"]));
    }

    private System.Diagnostics.Process StartLauncher()
    {
      return Programs.Start(Path.Combine(Programs.Folder("001_InstallerLauncher"), "InstallerLauncher.exe"), "--mode upgrade", _environment);
    }

    [Fact]
    public void UpgradesOlderInstallationThenStartsInstaller()
    {
      MakeOldInstallation(ProductA, ProductB);
      Programs.WaitForExit(StartLauncher());
      AssertUpgraded();
    }

    [Fact]
    public void ReportsProductThatDoesNotUninstallAndGoesOn()
    {
      // Listed twice, the product's second removal answers that it is unknown.
      MakeOldInstallation(ProductA, ProductA, ProductB);
      var launcher = StartLauncher();
      // The failed removal is reported in a message box. Once it is answered, the launcher carries
      // on with the remaining product and the copy.
      Programs.PressWhenShown("OK");
      Programs.WaitForExit(launcher);
      AssertUpgraded();
    }

    [Fact]
    public void StartsInstallerWhenNothingIsInstalled()
    {
      // An empty list means no related product, so nothing is removed or copied and only the
      // installer is started.
      File.WriteAllText(_environment["MSI_STUB_PRODUCTS"], "");
      Programs.WaitForExit(StartLauncher());
      Assert.Equal("--mode upgrade\n", Programs.ReadWhenWritten(_environment["INSTALLER_STUB_LOG"]));
    }
  }
}
