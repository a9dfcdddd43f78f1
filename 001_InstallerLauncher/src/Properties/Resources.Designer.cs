namespace InstallerLauncher.Properties
{
  /// <summary>
  /// A strongly-typed resource class, for looking up localized resources.
  /// </summary>
  internal class Resources
  {
    private static global::System.Resources.ResourceManager resourceMan;

    internal static global::System.Resources.ResourceManager ResourceManager
    {
      get
      {
        if (object.ReferenceEquals(resourceMan, null))
        {
          resourceMan = new global::System.Resources.ResourceManager("InstallerLauncher.Properties.Resources", typeof(Resources).Assembly);
        }
        return resourceMan;
      }
    }

    /// <summary>
    /// Looks up a localized resource of type System.Drawing.Bitmap.
    /// </summary>
    internal static System.Drawing.Bitmap MainLogo
    {
      get
      {
        return ((System.Drawing.Bitmap)(ResourceManager.GetObject("MainLogo")));
      }
    }
  }
}
