using System.Windows.Forms;

namespace RallaRix
{
    public partial class RallaRix : Form
    {
        private System.ComponentModel.IContainer components;
        private ComboBox deviceComboBox;
        private Button connectButton;
        private Button readButton;
        private Button writeButton;
        private Button utilitiesButton;
        private ProgressBar progressBar;
        private Label statusLabel;
        private Label countLabel;
        private Label elapsedLabel;
        private LinkLabel infoLink;
        private LinkLabel serviceLink;
        private CheckBox topMostCheckBox;
        private WebBrowser browser;
        private Timer elapsedTimer;
        private SaveFileDialog saveFileDialog;
        private OpenFileDialog openFileDialog;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.deviceComboBox = new ComboBox();
            this.connectButton = new Button();
            this.readButton = new Button();
            this.writeButton = new Button();
            this.utilitiesButton = new Button();
            this.progressBar = new ProgressBar();
            this.statusLabel = new Label();
            this.countLabel = new Label();
            this.elapsedLabel = new Label();
            this.infoLink = new LinkLabel();
            this.serviceLink = new LinkLabel();
            this.topMostCheckBox = new CheckBox();
            this.browser = new WebBrowser();
            this.elapsedTimer = new Timer(this.components);
            this.saveFileDialog = new SaveFileDialog();
            this.openFileDialog = new OpenFileDialog();
            this.SuspendLayout();
            //
            // deviceComboBox
            //
            this.deviceComboBox.DrawMode = DrawMode.OwnerDrawFixed;
            this.deviceComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.deviceComboBox.Location = new System.Drawing.Point(8, 8);
            this.deviceComboBox.MaxDropDownItems = 20;
            this.deviceComboBox.Name = "deviceComboBox";
            this.deviceComboBox.Size = new System.Drawing.Size(268, 21);
            this.deviceComboBox.TabIndex = 0;
            this.deviceComboBox.DrawItem += new DrawItemEventHandler(this.OnDeviceComboBoxDrawItem);
            this.deviceComboBox.SelectedIndexChanged += new System.EventHandler(this.OnDeviceSelected);
            this.deviceComboBox.DropDownClosed += new System.EventHandler(this.OnDeviceDropDownClosed);
            this.deviceComboBox.KeyPress += new KeyPressEventHandler(this.OnDeviceKeyPress);
            //
            // connectButton
            //
            this.connectButton.Enabled = false;
            this.connectButton.Location = new System.Drawing.Point(8, 34);
            this.connectButton.Name = "connectButton";
            this.connectButton.Size = new System.Drawing.Size(64, 23);
            this.connectButton.TabIndex = 1;
            this.connectButton.Text = "Connect";
            this.connectButton.Click += new System.EventHandler(this.ConnectButtonClick);
            //
            // readButton
            //
            this.readButton.Enabled = false;
            this.readButton.Location = new System.Drawing.Point(76, 34);
            this.readButton.Name = "readButton";
            this.readButton.Size = new System.Drawing.Size(64, 23);
            this.readButton.TabIndex = 2;
            this.readButton.Text = "Read";
            this.readButton.Click += new System.EventHandler(this.ReadButtonClick);
            //
            // writeButton
            //
            this.writeButton.Enabled = false;
            this.writeButton.Location = new System.Drawing.Point(144, 34);
            this.writeButton.Name = "writeButton";
            this.writeButton.Size = new System.Drawing.Size(64, 23);
            this.writeButton.TabIndex = 3;
            this.writeButton.Text = "Write";
            this.writeButton.Click += new System.EventHandler(this.WriteButtonClick);
            //
            // utilitiesButton
            //
            this.utilitiesButton.Enabled = false;
            this.utilitiesButton.Location = new System.Drawing.Point(212, 34);
            this.utilitiesButton.Name = "utilitiesButton";
            this.utilitiesButton.Size = new System.Drawing.Size(64, 23);
            this.utilitiesButton.TabIndex = 4;
            this.utilitiesButton.Text = "Utilities";
            this.utilitiesButton.Click += new System.EventHandler(this.UtilitiesButtonClick);
            //
            // progressBar
            //
            this.progressBar.Location = new System.Drawing.Point(8, 62);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(268, 12);
            //
            // statusLabel
            //
            this.statusLabel.Location = new System.Drawing.Point(8, 78);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(168, 16);
            //
            // countLabel
            //
            this.countLabel.Location = new System.Drawing.Point(176, 78);
            this.countLabel.Name = "countLabel";
            this.countLabel.Size = new System.Drawing.Size(44, 16);
            //
            // elapsedLabel
            //
            this.elapsedLabel.Location = new System.Drawing.Point(220, 78);
            this.elapsedLabel.Name = "elapsedLabel";
            this.elapsedLabel.Size = new System.Drawing.Size(56, 16);
            this.elapsedLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            //
            // infoLink
            //
            this.infoLink.Location = new System.Drawing.Point(8, 98);
            this.infoLink.Name = "infoLink";
            this.infoLink.Size = new System.Drawing.Size(84, 16);
            this.infoLink.TabIndex = 5;
            this.infoLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.OnInfoLinkClicked);
            //
            // serviceLink
            //
            this.serviceLink.Location = new System.Drawing.Point(96, 98);
            this.serviceLink.Name = "serviceLink";
            this.serviceLink.Size = new System.Drawing.Size(56, 16);
            this.serviceLink.TabIndex = 6;
            this.serviceLink.Text = "Service";
            this.serviceLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.OnServiceLinkClicked);
            //
            // topMostCheckBox
            //
            this.topMostCheckBox.Location = new System.Drawing.Point(160, 96);
            this.topMostCheckBox.Name = "topMostCheckBox";
            this.topMostCheckBox.Size = new System.Drawing.Size(116, 20);
            this.topMostCheckBox.TabIndex = 7;
            this.topMostCheckBox.Text = "Always on top";
            this.topMostCheckBox.CheckedChanged += new System.EventHandler(this.OnTopMostChanged);
            //
            // browser
            //
            this.browser.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.browser.Location = new System.Drawing.Point(8, 120);
            this.browser.Name = "browser";
            this.browser.Size = new System.Drawing.Size(668, 630);
            this.browser.TabIndex = 8;
            this.browser.Visible = false;
            //
            // elapsedTimer
            //
            this.elapsedTimer.Interval = 1000;
            this.elapsedTimer.Tick += new System.EventHandler(this.OnElapsedTimerTick);
            //
            // saveFileDialog
            //
            this.saveFileDialog.DefaultExt = "bin";
            this.saveFileDialog.Filter = "Binary files (*.bin)|*.bin|All files (*.*)|*.*";
            //
            // openFileDialog
            //
            this.openFileDialog.Filter = "Binary files (*.bin)|*.bin|All files (*.*)|*.*";
            //
            // RallaRix
            //
            this.ClientSize = new System.Drawing.Size(284, 122);
            this.Controls.Add(this.deviceComboBox);
            this.Controls.Add(this.connectButton);
            this.Controls.Add(this.readButton);
            this.Controls.Add(this.writeButton);
            this.Controls.Add(this.utilitiesButton);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.countLabel);
            this.Controls.Add(this.elapsedLabel);
            this.Controls.Add(this.infoLink);
            this.Controls.Add(this.serviceLink);
            this.Controls.Add(this.topMostCheckBox);
            this.Controls.Add(this.browser);
            this.MaximizeBox = false;
            this.Name = "RallaRix";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "RallaRix";
            this.ResumeLayout(false);
        }
    }
}
