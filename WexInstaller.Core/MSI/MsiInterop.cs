using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WexInstaller.Core.MSI
{
  /// <summary>
  /// Windows Installer's user interface levels (INSTALLUILEVEL).
  /// </summary>
  public enum InstallUILevel
  {
    None = 2
  }

  /// <summary>
  /// Windows Installer's install levels (INSTALLLEVEL).
  /// </summary>
  public enum InstallLevel
  {
    Default = 0
  }

  /// <summary>
  /// Windows Installer's install states (INSTALLSTATE).
  /// </summary>
  public enum InstallState
  {
    Default = 5
  }

  /// <summary>
  /// Windows Installer's return codes.
  /// </summary>
  public enum MSIEnumError : uint
  {
    Success = 0,
    MoreData = 234
  }

  public static class MsiInterop
  {
    private const int MsiOpenPackageFlagsIgnoreMachineState = 1;

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern InstallUILevel MsiSetInternalUI(InstallUILevel dwUILevel, IntPtr phWnd);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern MSIEnumError MsiConfigureProductEx(string szProduct, InstallLevel iInstallLevel, InstallState eInstallState, string szCommandLine);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    public static extern MSIEnumError MsiEnumRelatedProducts(string lpUpgradeCode, uint dwReserved, uint iProductIndex, StringBuilder lpProductBuf);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern MSIEnumError MsiOpenPackageEx(string szPackagePath, int dwOptions, out uint hProduct);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern MSIEnumError MsiGetProperty(uint hInstall, string szName, StringBuilder szValueBuf, ref uint pchValueBuf);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern MSIEnumError MsiCloseHandle(uint hAny);

    /// <summary>
    /// Reads a property of a package, opened without touching the machine's state; an empty
    /// string when the file is no package.
    /// </summary>
    public static string GetPropertyInfo(string msiFile, string property)
    {
      uint handle;
      if (MsiOpenPackageEx(msiFile, MsiOpenPackageFlagsIgnoreMachineState, out handle) != MSIEnumError.Success)
      {
        return string.Empty;
      }
      try
      {
        uint length = 256;
        var value = new StringBuilder((int)length);
        var result = MsiGetProperty(handle, property, value, ref length);
        if (result == MSIEnumError.MoreData)
        {
          // The length returned leaves out the terminator.
          value = new StringBuilder((int)++length);
          result = MsiGetProperty(handle, property, value, ref length);
        }
        return result == MSIEnumError.Success ? value.ToString() : string.Empty;
      }
      finally
      {
        MsiCloseHandle(handle);
      }
    }
  }
}
