/*
 * Launcher that asks Windows Installer for products related to a fixed upgrade code and, if any
 * are found, shows a wait dialog. Once the dialog is shown, it copies cached product files,
 * silently uninstalls each found product, deletes the older home directory and closes the dialog.
 * The detection step fills the shared product list and the uninstall step reads it, so detection
 * must run first. After that it starts the installer executable beside itself with its own
 * command-line arguments re-quoted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace InstallerLauncher
{
  internal static class Program
  {
    /// <summary>
    /// Held so the Shown handler can close the dialog once the cleanup work is done.
    /// </summary>
    private static MainForm mainForm;

    [STAThread]
    static void Main()
    {
      //  determine if v1.0 installer installed
      if (OldInstallerInstalled())
      {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        mainForm = new MainForm();
        // The work runs from Shown so the dialog is visible first; Run blocks until the handler
        // closes the form, and launching then continues below.
        mainForm.Shown += MainForm_Shown;
        Application.Run(mainForm);
      }
      LaunchInstaller();
    }

    private static void MainForm_Shown(object sender, EventArgs e)
    {
      // Cache files are copied out before the home directory that holds them is deleted.
      CopyFileCache();
      UninstallOlderInstaller();
      DeleteOldHomeDir();
      mainForm.Close();
    }

    private static void DeleteOldHomeDir()
    {
      var olderHomeDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MySQL", "MySQL Installer");
      if (System.IO.Directory.Exists(olderHomeDir))
      {
        WexInstaller.Core.Utilities.DeleteDirectory(olderHomeDir);
      }
    }

    private static void UninstallOlderInstaller()
    {
      // Combined with &= so every product is still attempted after a failure, and one message
      // covers all failures.
      bool uninstallSuccessful = true;
      foreach (string code in productCodes)
      {
        uninstallSuccessful &= UninstallProduct(code);
      }
      if (!uninstallSuccessful)
      {
        MessageBox.Show("One or more of your previous products did not uninstall correctly.  You'll need to remove these manually.");
      }
    }

    /// <summary>
    /// Filled by OldInstallerInstalled; if nothing was found it stays empty and the uninstall loop
    /// does nothing.
    /// </summary>
    static List<string> productCodes = new List<string>();
    private static bool UninstallProduct(string code)
    {
      // Turns off the installer UI so removal runs silently; REBOOT=ReallySuppress keeps the
      // removal from restarting the machine.
      WexInstaller.Core.MSI.MsiInterop.MsiSetInternalUI(WexInstaller.Core.MSI.InstallUILevel.None, IntPtr.Zero);
      var result = WexInstaller.Core.MSI.MsiInterop.MsiConfigureProductEx(code, WexInstaller.Core.MSI.InstallLevel.Default, WexInstaller.Core.MSI.InstallState.Default,
        "REMOVE=ALL REBOOT=ReallySuppress");
      // Any result other than Success counts as a failure for this product.
      if (result != WexInstaller.Core.MSI.MSIEnumError.Success) return false;
      return true;
    }

    private static void CopyFileCache()
    {
      var oldCachePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MySQL", "MySQL Installer for Windows", "Product Cache");
      var olderHomeDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MySQL", "MySQL Installer");
      var fileSource = System.IO.Path.Combine(olderHomeDir, "GPL", "Product Cache");
      // Each copy needs both the target cache and that edition's source folder to exist; if one is
      // missing, only that copy is skipped.
      if (System.IO.Directory.Exists(oldCachePath) && System.IO.Directory.Exists(fileSource))
      {
        WexInstaller.Core.Utilities.DirectoryCopy(fileSource, oldCachePath, false);
      }

      fileSource = System.IO.Path.Combine(olderHomeDir, "Commercial", "Product Cache");
      if (System.IO.Directory.Exists(oldCachePath) && System.IO.Directory.Exists(fileSource))
      {
        WexInstaller.Core.Utilities.DirectoryCopy(fileSource, oldCachePath, false);
      }
    }

    private static bool OldInstallerInstalled()
    {
      string upgradeCode = "{87973E15-B594-4EC5-B80F-6BBF4623E7C4}";
      var productCode = new System.Text.StringBuilder(39);
      uint productIndex = 0;
      // Enumerates by index until any non-Success result. For example, with two related products,
      // indices 0 and 1 succeed, index 2 ends the loop, Count is 2, and the method returns true.
      var msiResult = WexInstaller.Core.MSI.MsiInterop.MsiEnumRelatedProducts(upgradeCode, 0, productIndex, productCode);
      while (msiResult == WexInstaller.Core.MSI.MSIEnumError.Success)
      {
        productCodes.Add(productCode.ToString());
        ++productIndex;
        msiResult = WexInstaller.Core.MSI.MsiInterop.MsiEnumRelatedProducts(upgradeCode, 0, productIndex, productCode);
      }
      if (productCodes.Count > 0) return true;
      return false;
    }

    private static void LaunchInstaller()
    {
      // The installer is expected in the same directory as this launcher's executable.
      var execPath = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
      var newExecPath = System.IO.Path.Combine(execPath, "MySQLInstaller.exe");

      var argList = Environment.GetCommandLineArgs();
      string argString = "";
      if (argList.Count() > 1)
      {
        // Index 0 is the executable path, and each remaining argument gets a leading space and
        // quotes, its quotes and the backslashes before them or the end escaped, so it stays one.
        for (int i = 1; i < argList.Count(); i++)
          argString += " \"" + Regex.Replace(Regex.Replace(argList[i], @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
      }

      // Started without waiting, so this process ends right after Main returns.
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = newExecPath, Arguments = argString });
    }
  }
}
