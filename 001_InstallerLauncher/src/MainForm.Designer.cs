namespace InstallerLauncher
{
  partial class MainForm
  {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.InstallerLogoPictureBox = new System.Windows.Forms.PictureBox();
      this.UpgradingLabel = new System.Windows.Forms.Label();
      ((System.ComponentModel.ISupportInitialize)(this.InstallerLogoPictureBox)).BeginInit();
      this.SuspendLayout();
      // 
      // InstallerLogoPictureBox
      // 
      this.InstallerLogoPictureBox.Image = global::InstallerLauncher.Properties.Resources.MainLogo;
      this.InstallerLogoPictureBox.Location = new System.Drawing.Point(12, 12);
      this.InstallerLogoPictureBox.Name = "InstallerLogoPictureBox";
      this.InstallerLogoPictureBox.Size = new System.Drawing.Size(80, 80);
      this.InstallerLogoPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
      this.InstallerLogoPictureBox.TabIndex = 0;
      this.InstallerLogoPictureBox.TabStop = false;
      // 
      // UpgradingLabel
      // 
      this.UpgradingLabel.Location = new System.Drawing.Point(121, 23);
      this.UpgradingLabel.Name = "UpgradingLabel";
      this.UpgradingLabel.Size = new System.Drawing.Size(317, 52);
      this.UpgradingLabel.TabIndex = 1;
      this.UpgradingLabel.Text = "A previous installation of MySQL Installer was detected.  Please wait while we up" +
    "grade the installation...";
      // 
      // MainForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(512, 105);
      this.ControlBox = false;
      this.Controls.Add(this.UpgradingLabel);
      this.Controls.Add(this.InstallerLogoPictureBox);
      this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "MainForm";
      this.ShowIcon = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "MySQL Installer";
      ((System.ComponentModel.ISupportInitialize)(this.InstallerLogoPictureBox)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion
  }
}
