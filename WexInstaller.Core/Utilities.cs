using System.IO;

namespace WexInstaller.Core
{
  public static class Utilities
  {
    /// <summary>
    /// Deletes a folder with all of its files and sub-folders.
    /// </summary>
    public static void DeleteDirectory(string path)
    {
      Directory.Delete(path, true);
    }

    /// <summary>
    /// Copies the files of source into the existing dest, replacing files of the same name, and
    /// its sub-folders as well when copySubDirs is true.
    /// </summary>
    public static void DirectoryCopy(string source, string dest, bool copySubDirs)
    {
      foreach (string file in Directory.GetFiles(source))
      {
        File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
      }
      if (!copySubDirs) return;
      foreach (string dir in Directory.GetDirectories(source))
      {
        string subDest = Path.Combine(dest, Path.GetFileName(dir));
        Directory.CreateDirectory(subDest);
        DirectoryCopy(dir, subDest, true);
      }
    }
  }
}
