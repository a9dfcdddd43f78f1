/*
 * Shows a dialog that checks a user name and password against a remote sign-in service and keeps
 * the resulting session cookies in MosCookies. Typing in either box enables Authenticate only when
 * both boxes are non-empty, and it also resets any shown result. Authenticate runs
 * AuthenticateMosUser and stores the outcome in _authenticated. UpdateButtons then turns that
 * outcome into an icon, a message and the OK button's enabled state.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using WexInstaller.Core;
using WexInstallerUpdater.Properties;

namespace WexInstallerUpdater
{
  public class MyOracleSupportCredentialsDialog : Form
  {
    private System.ComponentModel.IContainer components;
    private PictureBox SideFramePictureBox;
    private FlowLayoutPanel FooterAreaFlowLayoutPanel;
    private Button DialogCancelButton;
    private Button OkButton;
    public Label CaptionLabel;
    private Label AuthenticationDisclaimerLabel;
    private Panel AuthenticationResultPanel;
    private Label AuthenticationResultLabel;
    private PictureBox AuthenticationResultPictureBox;
    private Button AuthenticateButton;
    private TextBox PasswordTextBox;
    private Label PasswordLabel;
    private TextBox UsernameTextBox;
    private Label UsernameLabel;

    /// <summary>
    /// Replaced with a new container on each attempt, so cookies from an earlier attempt are
    /// dropped.
    /// </summary>
    public CookieContainer MosCookies { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="MyOracleSupportCredentialsDialog"/> class.
    /// </summary>
    public MyOracleSupportCredentialsDialog()
    {
      InitializeComponent();
      MosCookies = new CookieContainer();
    }

    #region Methods

    /// <summary>
    /// Makes two requests. First a GET to the configured MosSignInUrl, following redirects so the
    /// final URI carries the token. Then a form POST of the credentials to sso/auth on the
    /// redirect's host. Returns true only if the POST leaves at least one cookie; any exception is
    /// logged and gives false.
    /// </summary>
    public bool AuthenticateMosUser(string username, string password)
    {
      try
      {
        var request = (HttpWebRequest) WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["MosSignInUrl"]);
        request.AllowAutoRedirect = true; // take on redirect, where the site2pstoretoken will be retrieved
        // Use TLS 1.2 for the SecurityProtocol
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        
        // The token is read from the final URI after redirects: splitting
        // "...?site2pstoretoken=YYY:XXX" on '=' yields "YYY:XXX".
        var response = request.GetResponse(); //get the response
        response.Close();
        //retrieve the token using the formats Query as in example - site2pstoretoken=YYY:XXX
        var token = response.ResponseUri.OriginalString.Split('=')[1];

        //formulate query
        var postData = String.Format("ssousername={0}&password={1}&site2pstoretoken={2}", Uri.EscapeDataString(username ?? string.Empty),
          Uri.EscapeDataString(password), token);
        // Keeps only the scheme and host of the redirected URI, dropping its path and query, so
        // the POST goes to "<scheme>://<host>/sso/auth".
        var hostName = response.ResponseUri.Scheme + "://" + response.ResponseUri.Host;
        var stringRequestPath = "sso/auth";
        var data = Encoding.UTF8.GetBytes(postData);

        //send request
        var sendToRequest = (HttpWebRequest) WebRequest.Create(hostName + "/" + stringRequestPath);
        // Attached before sending, so cookies set by the POST response collect here; the return
        // value counts them.
        MosCookies = new CookieContainer();
        sendToRequest.CookieContainer = MosCookies;
        sendToRequest.Method = "POST";
        // Must be set before GetRequestStream and must equal the number of bytes written below.
        sendToRequest.ContentLength = data.Length;
        sendToRequest.ContentType = "application/x-www-form-urlencoded";
        var stream = sendToRequest.GetRequestStream();

        //write the data to the stream and close stream
        stream.Write(data, 0, data.Length);
        stream.Close();

        //listen for response
        response = sendToRequest.GetResponse();
        response.Close();

        //check to see if cookies/cookie container were created
        return sendToRequest.CookieContainer.Count > 0;
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        return false;
      }
    }

    /// <summary>
    /// With toDefault it clears _authenticated, hides the result and disables OK, so any credential
    /// edit requires authenticating again. Otherwise it shows success or failure from
    /// _authenticated and enables OK only on success.
    /// </summary>
    private void UpdateButtons(bool toDefault = false)
    {
      if (toDefault)
      {
        _authenticated = false;
        AuthenticationResultPanel.Visible = false;
        OkButton.Enabled = false;
      }
      else
      {
        AuthenticationResultPanel.Visible = true;
        AuthenticationResultPictureBox.Image = _authenticated
          ? Resources.MySQLInstallerConfig_Done
          : Resources.MySQLInstallerConfig_Error;
        AuthenticationResultLabel.Text = _authenticated
          ? Resources.MOSAuthSuccess
          : Resources.MOSAuthFailed;
        OkButton.Enabled = _authenticated;
      }
    }
    #endregion

    #region Events

    /// <summary>
    /// Set only by AuthenticateButton_Click and cleared by UpdateButtons(true).
    /// </summary>
    private bool _authenticated;

    private void AuthenticateButton_Click(object sender, EventArgs e)
    {
      // Runs synchronously on the UI thread, so the dialog stays unresponsive until both requests
      // finish.
      _authenticated = AuthenticateMosUser(UsernameTextBox.Text, PasswordTextBox.Text);
      UpdateButtons();
    }

    /// <summary>
    /// The button's DialogResult of OK becomes the dialog's result.
    /// </summary>
    private void OkButton_Click(object sender, EventArgs e)
    {
      Close();
    }

    /// <summary>
    /// Its DialogResult of Cancel and its role as CancelButton mean Escape closes the dialog the
    /// same way.
    /// </summary>
    private void DialogCancelButton_Click(object sender, EventArgs e)
    {
      Close();
    }

    private void UsernameTextBox_TextChanged(object sender, EventArgs e)
    {
      AuthenticateButton.Enabled = (!string.IsNullOrEmpty(UsernameTextBox.Text)
                                   && !string.IsNullOrEmpty(PasswordTextBox.Text));
      UpdateButtons(true);
    }

    private void PasswordTextBox_TextChanged(object sender, EventArgs e)
    {
      AuthenticateButton.Enabled = (!string.IsNullOrEmpty(UsernameTextBox.Text)
                                   && !string.IsNullOrEmpty(PasswordTextBox.Text));
      UpdateButtons(true);
    }
    #endregion

    #region Designer

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }

      base.Dispose(disposing);
    }

    /// <summary>
    /// OK and Authenticate start disabled and the result panel hidden, the same state
    /// UpdateButtons(true) restores.
    /// </summary>
    private void InitializeComponent()
    {
      var resources = new System.ComponentModel.ComponentResourceManager(typeof(MyOracleSupportCredentialsDialog));
      this.FooterAreaFlowLayoutPanel = new FlowLayoutPanel();
      this.DialogCancelButton = new Button();
      this.OkButton = new Button();
      this.CaptionLabel = new Label();
      this.AuthenticationDisclaimerLabel = new Label();
      this.AuthenticationResultPanel = new Panel();
      this.AuthenticationResultLabel = new Label();
      this.AuthenticationResultPictureBox = new PictureBox();
      this.AuthenticateButton = new Button();
      this.PasswordTextBox = new TextBox();
      this.PasswordLabel = new Label();
      this.UsernameTextBox = new TextBox();
      this.UsernameLabel = new Label();
      this.SideFramePictureBox = new PictureBox();
      this.FooterAreaFlowLayoutPanel.SuspendLayout();
      this.AuthenticationResultPanel.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.AuthenticationResultPictureBox)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.SideFramePictureBox)).BeginInit();
      this.SuspendLayout();
      // 
      // FooterAreaFlowLayoutPanel
      // 
      this.FooterAreaFlowLayoutPanel.AutoSize = true;
      this.FooterAreaFlowLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
      this.FooterAreaFlowLayoutPanel.BackColor = SystemColors.Control;
      this.FooterAreaFlowLayoutPanel.Controls.Add(this.DialogCancelButton);
      this.FooterAreaFlowLayoutPanel.Controls.Add(this.OkButton);
      this.FooterAreaFlowLayoutPanel.Dock = DockStyle.Bottom;
      this.FooterAreaFlowLayoutPanel.FlowDirection = FlowDirection.RightToLeft;
      this.FooterAreaFlowLayoutPanel.Location = new Point(219, 407);
      this.FooterAreaFlowLayoutPanel.Name = "FooterAreaFlowLayoutPanel";
      this.FooterAreaFlowLayoutPanel.Padding = new Padding(5);
      this.FooterAreaFlowLayoutPanel.Size = new Size(432, 42);
      this.FooterAreaFlowLayoutPanel.TabIndex = 8;
      // 
      // DialogCancelButton
      // 
      this.DialogCancelButton.DialogResult = DialogResult.Cancel;
      this.DialogCancelButton.Location = new Point(333, 8);
      this.DialogCancelButton.Name = "DialogCancelButton";
      this.DialogCancelButton.Size = new Size(86, 26);
      this.DialogCancelButton.TabIndex = 1;
      this.DialogCancelButton.Text = "Cancel";
      this.DialogCancelButton.UseVisualStyleBackColor = true;
      this.DialogCancelButton.Click += new EventHandler(this.DialogCancelButton_Click);
      // 
      // OkButton
      // 
      this.OkButton.DialogResult = DialogResult.OK;
      this.OkButton.Enabled = false;
      this.OkButton.Location = new Point(241, 8);
      this.OkButton.Name = "OkButton";
      this.OkButton.Size = new Size(86, 26);
      this.OkButton.TabIndex = 0;
      this.OkButton.Text = "OK";
      this.OkButton.UseVisualStyleBackColor = true;
      this.OkButton.Click += new EventHandler(this.OkButton_Click);
      // 
      // CaptionLabel
      // 
      this.CaptionLabel.AutoSize = true;
      this.CaptionLabel.Font = new Font("Segoe UI", 14.25F);
      this.CaptionLabel.ForeColor = Color.FromArgb(20, 95, 140);
      this.CaptionLabel.ImeMode = ImeMode.NoControl;
      this.CaptionLabel.Location = new Point(237, 19);
      this.CaptionLabel.Margin = new Padding(0);
      this.CaptionLabel.Name = "CaptionLabel";
      this.CaptionLabel.Size = new Size(299, 25);
      this.CaptionLabel.TabIndex = 0;
      this.CaptionLabel.Text = "My Oracle Support Authentication";
      // 
      // AuthenticationDisclaimerLabel
      // 
      this.AuthenticationDisclaimerLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.AuthenticationDisclaimerLabel.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
      this.AuthenticationDisclaimerLabel.Location = new Point(239, 59);
      this.AuthenticationDisclaimerLabel.Name = "AuthenticationDisclaimerLabel";
      this.AuthenticationDisclaimerLabel.Size = new Size(376, 82);
      this.AuthenticationDisclaimerLabel.TabIndex = 1;
      this.AuthenticationDisclaimerLabel.Text = resources.GetString("AuthenticationDisclaimerLabel.Text");
      // 
      // AuthenticationResultPanel
      // 
      this.AuthenticationResultPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.AuthenticationResultPanel.Controls.Add(this.AuthenticationResultLabel);
      this.AuthenticationResultPanel.Controls.Add(this.AuthenticationResultPictureBox);
      this.AuthenticationResultPanel.Location = new Point(419, 229);
      this.AuthenticationResultPanel.Name = "AuthenticationResultPanel";
      this.AuthenticationResultPanel.Size = new Size(219, 23);
      this.AuthenticationResultPanel.TabIndex = 7;
      this.AuthenticationResultPanel.Visible = false;
      // 
      // AuthenticationResultLabel
      // 
      this.AuthenticationResultLabel.AutoSize = true;
      this.AuthenticationResultLabel.Location = new Point(25, 5);
      this.AuthenticationResultLabel.Name = "AuthenticationResultLabel";
      this.AuthenticationResultLabel.Size = new Size(38, 15);
      this.AuthenticationResultLabel.TabIndex = 0;
      this.AuthenticationResultLabel.Text = "label1";
      // 
      // AuthenticationResultPictureBox
      // 
      this.AuthenticationResultPictureBox.Image = Resources.MySQLInstallerConfig_Done;
      this.AuthenticationResultPictureBox.Location = new Point(4, 2);
      this.AuthenticationResultPictureBox.Name = "AuthenticationResultPictureBox";
      this.AuthenticationResultPictureBox.Size = new Size(16, 16);
      this.AuthenticationResultPictureBox.SizeMode = PictureBoxSizeMode.AutoSize;
      this.AuthenticationResultPictureBox.TabIndex = 17;
      this.AuthenticationResultPictureBox.TabStop = false;
      // 
      // AuthenticateButton
      // 
      this.AuthenticateButton.Enabled = false;
      this.AuthenticateButton.Location = new Point(310, 228);
      this.AuthenticateButton.Name = "AuthenticateButton";
      this.AuthenticateButton.Size = new Size(103, 25);
      this.AuthenticateButton.TabIndex = 6;
      this.AuthenticateButton.Text = "Authenticate";
      this.AuthenticateButton.UseVisualStyleBackColor = true;
      this.AuthenticateButton.Click += new EventHandler(this.AuthenticateButton_Click);
      // 
      // PasswordTextBox
      // 
      this.PasswordTextBox.Location = new Point(310, 195);
      this.PasswordTextBox.Name = "PasswordTextBox";
      this.PasswordTextBox.PasswordChar = '*';
      this.PasswordTextBox.Size = new Size(305, 23);
      this.PasswordTextBox.TabIndex = 5;
      this.PasswordTextBox.UseSystemPasswordChar = true;
      this.PasswordTextBox.TextChanged += new EventHandler(this.PasswordTextBox_TextChanged);
      // 
      // PasswordLabel
      // 
      this.PasswordLabel.AutoSize = true;
      this.PasswordLabel.Location = new Point(244, 198);
      this.PasswordLabel.Name = "PasswordLabel";
      this.PasswordLabel.Size = new Size(60, 15);
      this.PasswordLabel.TabIndex = 4;
      this.PasswordLabel.Text = "Password:";
      // 
      // UsernameTextBox
      // 
      this.UsernameTextBox.Location = new Point(310, 166);
      this.UsernameTextBox.Name = "UsernameTextBox";
      this.UsernameTextBox.Size = new Size(305, 23);
      this.UsernameTextBox.TabIndex = 3;
      this.UsernameTextBox.TextChanged += new EventHandler(this.UsernameTextBox_TextChanged);
      // 
      // UsernameLabel
      // 
      this.UsernameLabel.AutoSize = true;
      this.UsernameLabel.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
      this.UsernameLabel.Location = new Point(236, 169);
      this.UsernameLabel.Name = "UsernameLabel";
      this.UsernameLabel.Size = new Size(68, 15);
      this.UsernameLabel.TabIndex = 2;
      this.UsernameLabel.Text = "User Name:";
      // 
      // SideFramePictureBox
      // 
      this.SideFramePictureBox.Dock = DockStyle.Left;
      this.SideFramePictureBox.Image = Resources.SidebarBackground;
      this.SideFramePictureBox.Location = new Point(0, 0);
      this.SideFramePictureBox.Name = "SideFramePictureBox";
      this.SideFramePictureBox.Size = new Size(219, 449);
      this.SideFramePictureBox.TabIndex = 0;
      this.SideFramePictureBox.TabStop = false;
      // 
      // MyOracleSupportCredentialsDialog
      // 
      this.AcceptButton = this.OkButton;
      this.AutoScaleMode = AutoScaleMode.Inherit;
      this.BackColor = Color.White;
      this.CancelButton = this.DialogCancelButton;
      this.ClientSize = new Size(651, 449);
      this.Controls.Add(this.AuthenticationResultPanel);
      this.Controls.Add(this.AuthenticateButton);
      this.Controls.Add(this.PasswordTextBox);
      this.Controls.Add(this.PasswordLabel);
      this.Controls.Add(this.UsernameTextBox);
      this.Controls.Add(this.UsernameLabel);
      this.Controls.Add(this.AuthenticationDisclaimerLabel);
      this.Controls.Add(this.CaptionLabel);
      this.Controls.Add(this.FooterAreaFlowLayoutPanel);
      this.Controls.Add(this.SideFramePictureBox);
      this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.Icon = (Icon)resources.GetObject("$this.Icon");
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "MyOracleSupportCredentialsDialog";
      this.StartPosition = FormStartPosition.CenterScreen;
      this.Text = "MOS Credentials";
      this.FooterAreaFlowLayoutPanel.ResumeLayout(false);
      this.AuthenticationResultPanel.ResumeLayout(false);
      this.AuthenticationResultPanel.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.AuthenticationResultPictureBox)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.SideFramePictureBox)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }
    #endregion
  }
}
