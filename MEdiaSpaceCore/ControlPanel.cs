/*
 * Shows the home's saved settings in a fixed dialog and writes them back when OK is pressed. The
 * constructor builds the controls and then copies each value of Settings.Default into its control.
 * okButton_Click copies the values the other way and calls Save, which raises SettingsSaving, so a
 * subscribed Variables instance applies and sends the video configuration.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MEdiaSpaceCore
{
    /// <summary>
    /// Dialog that shows and changes the home's saved settings: connect on startup and the video
    /// configuration. OK saves them; Cancel changes nothing.
    /// </summary>
    public class ControlPanel : Form
    {
        /// <summary>
        /// Creates the dialog, showing the saved settings.
        /// </summary>
        public ControlPanel()
        {
            // Must come first, because the controls that the next lines fill are created here.
            InitializeComponent();
            Settings settings = Settings.Default;
            connectOnStartupCheckBox.Checked = settings.homeConnectOnStartup;
            protocolComboBox.SelectedItem = settings.homeProtocol;
            // NumericUpDown throws ArgumentOutOfRangeException for a value outside its range, so
            // saved compression must lie in the default 0 to 100, and each frame rate in 0.1 to
            // 30.
            compressionUpDown.Value = settings.homeCompression;
            frameRateSlowUpDown.Value = (decimal)settings.homeFrameRateSlow;
            frameRateFastUpDown.Value = (decimal)settings.homeFrameRateFast;
        }

        private CheckBox connectOnStartupCheckBox;
        private ComboBox protocolComboBox;
        private NumericUpDown compressionUpDown;
        private NumericUpDown frameRateSlowUpDown;
        private NumericUpDown frameRateFastUpDown;
        private Button okButton;
        private Button cancelButton;

        /// <summary>
        /// Lays out the controls, one setting a row.
        /// </summary>
        private void InitializeComponent()
        {
            this.connectOnStartupCheckBox = new CheckBox();
            this.protocolComboBox = new ComboBox();
            this.compressionUpDown = new NumericUpDown();
            this.frameRateSlowUpDown = new NumericUpDown();
            this.frameRateFastUpDown = new NumericUpDown();
            this.okButton = new Button();
            this.cancelButton = new Button();

            this.connectOnStartupCheckBox.Name = "connectOnStartupCheckBox";
            this.connectOnStartupCheckBox.Text = "Connect on startup";
            this.connectOnStartupCheckBox.Location = new Point(12, 12);
            this.connectOnStartupCheckBox.Width = 200;
            this.protocolComboBox.Name = "protocolComboBox";
            this.protocolComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.protocolComboBox.Items.AddRange(new object[] { Constants.VIDEO_PROTOCOLS.DIRECTSHOW, Constants.VIDEO_PROTOCOLS.VFW });
            this.compressionUpDown.Name = "compressionUpDown";
            this.frameRateSlowUpDown.Name = "frameRateSlowUpDown";
            this.frameRateFastUpDown.Name = "frameRateFastUpDown";
            foreach (NumericUpDown frameRate in new NumericUpDown[] { frameRateSlowUpDown, frameRateFastUpDown })
            {
                frameRate.DecimalPlaces = 1;
                frameRate.Minimum = 0.1m;
                frameRate.Maximum = 30;
            }
            AddRow("Video protocol:", this.protocolComboBox, 42);
            AddRow("JPEG compression:", this.compressionUpDown, 72);
            AddRow("Frame rate, idle:", this.frameRateSlowUpDown, 102);
            AddRow("Frame rate, in a call:", this.frameRateFastUpDown, 132);

            this.okButton.Name = "okButton";
            this.okButton.Text = "OK";
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(112, 170);
            this.okButton.Click += new EventHandler(this.okButton_Click);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Text = "Cancel";
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(197, 170);

            this.Controls.Add(this.connectOnStartupCheckBox);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(284, 205);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Tools";
        }

        /// <summary>
        /// Adds a labelled setting at a height.
        /// </summary>
        private void AddRow(string label, Control control, int top)
        {
            this.Controls.Add(new Label() { Text = label, Location = new Point(12, top + 3), AutoSize = true });
            // The label sits 3 pixels lower to line up with the control's text; each control spans
            // x 152 to 272, inside the 284-wide client area.
            control.Location = new Point(152, top);
            control.Width = 120;
            this.Controls.Add(control);
        }

        /// <summary>
        /// Saves the settings shown.
        /// </summary>
        /// <param name="sender">unknown</param>
        /// <param name="e">unknown</param>
        private void okButton_Click(object sender, EventArgs e)
        {
            Settings settings = Settings.Default;
            settings.homeConnectOnStartup = connectOnStartupCheckBox.Checked;
            settings.homeProtocol = (Constants.VIDEO_PROTOCOLS)protocolComboBox.SelectedItem;
            settings.homeCompression = (int)compressionUpDown.Value;
            settings.homeFrameRateSlow = (double)frameRateSlowUpDown.Value;
            settings.homeFrameRateFast = (double)frameRateFastUpDown.Value;
            // Runs after all five values are set, so SettingsSaving listeners read the whole new
            // configuration.
            settings.Save();
        }
    }
}
