/*
 * Fixed-size status dialog with a logo and an upgrade message and no control box; Dispose releases
 * the designer component container before the base form cleanup.
 */
using System.Windows.Forms;

namespace InstallerLauncher
{
  public partial class MainForm : Form
  {
    private System.Windows.Forms.Label UpgradingLabel;
    private System.Windows.Forms.PictureBox InstallerLogoPictureBox;

    public MainForm()
    {
      InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }  
  }
}
