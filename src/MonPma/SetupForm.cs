/*
 * A modal setup dialog whose public properties read and write the check boxes and the read-only
 * serial box directly, so callers set values before ShowDialog and read them afterwards. Two
 * write-only Enable flags grey out the Select button and the connector box through UpdateUI.
 * Select opens DeviceSelectionForm and copies the confirmed board's serial into the text box. The
 * layout is nested auto-sizing panels and group boxes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MonPma {
    public class SetupForm : Form {
        private System.Windows.Forms.TextBox currentSerialNumber;
        private System.Windows.Forms.Button selectDevice;
        private System.Windows.Forms.CheckBox useProgrammingConnector;
        private System.Windows.Forms.CheckBox cacheData;
        private System.Windows.Forms.CheckBox cacheIdata;
        private System.Windows.Forms.CheckBox cacheXdata;
        private System.Windows.Forms.CheckBox useRealtimeDebugging;
        private System.Windows.Forms.CheckBox disableWarning;
        /// <summary>
        /// These fields hold the Enable* setters' values, since those properties have no getters
        /// and UpdateUI reads them here.
        /// </summary>
        private bool deviceSelectionEnabled = true;
        private bool connectorSelectionEnabled = true;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public SetupForm() {
            try {
                InitializeComponent();
                // UpdateUI must follow InitializeComponent, because it sets properties on controls
                // created there.
                UpdateUI();
            } catch(Exception) {
                // Releases any controls already created if building the form fails, then rethrows
                // the original exception.
                base.Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// The check box is the only store of the value; a Cancel does not revert changes, so the
        /// caller must test the dialog result before using what it reads.
        /// </summary>
        public bool CacheData {
            get {
                return cacheData.Checked;
            }
            set {
                cacheData.Checked = value;
            }
        }
        public bool CacheIdata {
            get {
                return cacheIdata.Checked;
            }
            set {
                cacheIdata.Checked = value;
            }
        }
        public bool CacheXdata {
            get {
                return cacheXdata.Checked;
            }
            set {
                cacheXdata.Checked = value;
            }
        }
        public bool UseRealtimeDebugging {
            get {
                return useRealtimeDebugging.Checked;
            }
            set {
                useRealtimeDebugging.Checked = value;
            }
        }
        public bool DisableWarning {
            get {
                return disableWarning.Checked;
            }
            set {
                disableWarning.Checked = value;
            }
        }
        /// <summary>
        /// The value is kept even while EnableConnectorSelection is false; the box is only greyed
        /// out, not cleared.
        /// </summary>
        public bool UseProgrammingConnector {
            get {
                return useProgrammingConnector.Checked;
            }
            set {
                useProgrammingConnector.Checked = value;
            }
        }
        /// <summary>
        /// The serial of the board the session will use. Null reads back as an empty string,
        /// because the value is held in the read-only text box.
        /// </summary>
        public string CurrentSerialNumber {
            get {
                return currentSerialNumber.Text;
            }
            set {
                currentSerialNumber.Text = value;
            }
        }
        /// <summary>
        /// Offers the Select button, which lets the user pick another connected board.
        /// </summary>
        public bool EnableDeviceSelection {
            // Each set reapplies both flags through UpdateUI, so the order in which the two Enable
            // properties are set does not matter.
            set {
                deviceSelectionEnabled = value;
                UpdateUI();
            }
        }
        public bool EnableConnectorSelection {
            set {
                connectorSelectionEnabled = value;
                UpdateUI();
            }
        }
        /// <summary>
        /// InitializeComponent never creates the container, so components stays null and the check
        /// skips it.
        /// </summary>
        private void DisposeComponents() {
            if(components != null) {
                components.Dispose();
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Suspends layout on every container while properties are set and resumes them all at the
        /// end. OK and Cancel close the dialog through their DialogResult values with no handlers,
        /// and AcceptButton and CancelButton bind Enter and Esc to them. Cancel is added first to
        /// the right-to-left panel, so it sits rightmost.
        /// </summary>
        protected void InitializeComponent() {
            FlowLayoutPanel flowLayoutPanel1;
            FlowLayoutPanel flowLayoutPanel2;
            FlowLayoutPanel flowLayoutPanel3;
            FlowLayoutPanel flowLayoutPanel4;
            GroupBox groupBox1;
            GroupBox groupBox2;
            GroupBox groupBox3;
            TableLayoutPanel tableLayoutPanel1;
            Label label1;
            Button cancelButton;
            Button okButton;
            this.currentSerialNumber = new TextBox();
            this.selectDevice = new Button();
            this.useProgrammingConnector = new CheckBox();
            this.cacheData = new CheckBox();
            this.cacheIdata = new CheckBox();
            this.cacheXdata = new CheckBox();
            this.useRealtimeDebugging = new CheckBox();
            this.disableWarning = new CheckBox();
            flowLayoutPanel1 = new FlowLayoutPanel();
            groupBox1 = new GroupBox();
            tableLayoutPanel1 = new TableLayoutPanel();
            label1 = new Label();
            groupBox2 = new GroupBox();
            flowLayoutPanel2 = new FlowLayoutPanel();
            groupBox3 = new GroupBox();
            flowLayoutPanel3 = new FlowLayoutPanel();
            flowLayoutPanel4 = new FlowLayoutPanel();
            cancelButton = new Button();
            okButton = new Button();
            flowLayoutPanel1.SuspendLayout();
            groupBox1.SuspendLayout();
            tableLayoutPanel1.SuspendLayout();
            groupBox2.SuspendLayout();
            flowLayoutPanel2.SuspendLayout();
            groupBox3.SuspendLayout();
            flowLayoutPanel3.SuspendLayout();
            flowLayoutPanel4.SuspendLayout();
            this.SuspendLayout();
            // 
            // flowLayoutPanel1
            // 
            flowLayoutPanel1.AutoSize = true;
            flowLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowLayoutPanel1.Controls.Add(groupBox1);
            flowLayoutPanel1.Controls.Add(groupBox2);
            flowLayoutPanel1.Controls.Add(groupBox3);
            flowLayoutPanel1.Controls.Add(flowLayoutPanel4);
            flowLayoutPanel1.Dock = DockStyle.Fill;
            flowLayoutPanel1.FlowDirection = FlowDirection.TopDown;
            flowLayoutPanel1.Location = new Point(6, 6);
            flowLayoutPanel1.Margin = new Padding(0);
            flowLayoutPanel1.Name = "flowLayoutPanel1";
            flowLayoutPanel1.Size = new Size(340, 295);
            flowLayoutPanel1.TabIndex = 0;
            // 
            // groupBox1
            // 
            groupBox1.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
            groupBox1.AutoSize = true;
            groupBox1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            groupBox1.Controls.Add(tableLayoutPanel1);
            groupBox1.Location = new Point(3, 3);
            groupBox1.Name = "groupBox1";
            groupBox1.Padding = new Padding(6);
            groupBox1.Size = new Size(334, 77);
            groupBox1.TabIndex = 0;
            groupBox1.TabStop = false;
            groupBox1.Text = "Target Board";
            // 
            // tableLayoutPanel1
            // 
            // The panels inside the group boxes are not docked. Under Mono, Dock = Fill there makes
            // each auto-sized group box grow to several hundred pixels high.
            tableLayoutPanel1.AutoSize = true;
            tableLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tableLayoutPanel1.ColumnCount = 3;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel1.Controls.Add(label1, 0, 0);
            tableLayoutPanel1.Controls.Add(currentSerialNumber, 1, 0);
            tableLayoutPanel1.Controls.Add(selectDevice, 2, 0);
            tableLayoutPanel1.Controls.Add(useProgrammingConnector, 0, 1);
            tableLayoutPanel1.Location = new Point(6, 19);
            tableLayoutPanel1.Margin = new Padding(0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 2;
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.Size = new Size(322, 52);
            tableLayoutPanel1.TabIndex = 0;
            // 
            // label1
            // 
            label1.Anchor = AnchorStyles.Left;
            label1.AutoSize = true;
            label1.Location = new Point(3, 8);
            label1.Name = "label1";
            label1.Size = new Size(76, 13);
            label1.TabIndex = 0;
            label1.Text = "Serial Number:";
            // 
            // currentSerialNumber
            // 
            this.currentSerialNumber.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
            this.currentSerialNumber.Location = new Point(85, 4);
            this.currentSerialNumber.MinimumSize = new Size(150, 0);
            this.currentSerialNumber.Name = "currentSerialNumber";
            this.currentSerialNumber.ReadOnly = true;
            this.currentSerialNumber.Size = new Size(150, 20);
            this.currentSerialNumber.TabIndex = 1;
            this.currentSerialNumber.TabStop = false;
            // 
            // selectDevice
            // 
            this.selectDevice.AutoSize = true;
            this.selectDevice.Location = new Point(241, 3);
            this.selectDevice.Name = "selectDevice";
            this.selectDevice.Size = new Size(75, 23);
            this.selectDevice.TabIndex = 2;
            this.selectDevice.Text = "&Select...";
            this.selectDevice.UseVisualStyleBackColor = true;
            this.selectDevice.Click += new EventHandler(this.selectDevice_Click);
            // 
            // useProgrammingConnector
            // 
            this.useProgrammingConnector.AutoSize = true;
            tableLayoutPanel1.SetColumnSpan(this.useProgrammingConnector, 3);
            this.useProgrammingConnector.Location = new Point(3, 32);
            this.useProgrammingConnector.Name = "useProgrammingConnector";
            this.useProgrammingConnector.Size = new Size(126, 17);
            this.useProgrammingConnector.TabIndex = 3;
            this.useProgrammingConnector.Text = "&Use GPIO Connector";
            this.useProgrammingConnector.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            groupBox2.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
            groupBox2.AutoSize = true;
            groupBox2.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            groupBox2.Controls.Add(flowLayoutPanel2);
            groupBox2.Location = new Point(3, 86);
            groupBox2.Name = "groupBox2";
            groupBox2.Padding = new Padding(6);
            groupBox2.Size = new Size(334, 94);
            groupBox2.TabIndex = 1;
            groupBox2.TabStop = false;
            groupBox2.Text = "Cache Options";
            // 
            // flowLayoutPanel2
            // 
            flowLayoutPanel2.AutoSize = true;
            flowLayoutPanel2.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowLayoutPanel2.Controls.Add(cacheData);
            flowLayoutPanel2.Controls.Add(cacheIdata);
            flowLayoutPanel2.Controls.Add(cacheXdata);
            flowLayoutPanel2.FlowDirection = FlowDirection.TopDown;
            flowLayoutPanel2.Location = new Point(6, 19);
            flowLayoutPanel2.Margin = new Padding(0);
            flowLayoutPanel2.Name = "flowLayoutPanel2";
            flowLayoutPanel2.Size = new Size(322, 69);
            flowLayoutPanel2.TabIndex = 0;
            // 
            // cacheData
            // 
            this.cacheData.AutoSize = true;
            this.cacheData.Location = new Point(3, 3);
            this.cacheData.Name = "cacheData";
            this.cacheData.Size = new Size(85, 17);
            this.cacheData.TabIndex = 0;
            this.cacheData.Text = "Cache &DATA";
            this.cacheData.UseVisualStyleBackColor = true;
            // 
            // cacheIdata
            // 
            this.cacheIdata.AutoSize = true;
            this.cacheIdata.Location = new Point(3, 26);
            this.cacheIdata.Name = "cacheIdata";
            this.cacheIdata.Size = new Size(89, 17);
            this.cacheIdata.TabIndex = 1;
            this.cacheIdata.Text = "Cache &IDATA";
            this.cacheIdata.UseVisualStyleBackColor = true;
            // 
            // cacheXdata
            // 
            this.cacheXdata.AutoSize = true;
            this.cacheXdata.Location = new Point(3, 49);
            this.cacheXdata.Name = "cacheXdata";
            this.cacheXdata.Size = new Size(90, 17);
            this.cacheXdata.TabIndex = 2;
            this.cacheXdata.Text = "Cache &XDATA";
            this.cacheXdata.UseVisualStyleBackColor = true;
            // 
            // groupBox3
            // 
            groupBox3.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
            groupBox3.AutoSize = true;
            groupBox3.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            groupBox3.Controls.Add(flowLayoutPanel3);
            groupBox3.Location = new Point(3, 186);
            groupBox3.Name = "groupBox3";
            groupBox3.Padding = new Padding(6);
            groupBox3.Size = new Size(334, 71);
            groupBox3.TabIndex = 2;
            groupBox3.TabStop = false;
            groupBox3.Text = "Debug Options";
            // 
            // flowLayoutPanel3
            // 
            flowLayoutPanel3.AutoSize = true;
            flowLayoutPanel3.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowLayoutPanel3.Controls.Add(useRealtimeDebugging);
            flowLayoutPanel3.Controls.Add(disableWarning);
            flowLayoutPanel3.FlowDirection = FlowDirection.TopDown;
            flowLayoutPanel3.Location = new Point(6, 19);
            flowLayoutPanel3.Margin = new Padding(0);
            flowLayoutPanel3.Name = "flowLayoutPanel3";
            flowLayoutPanel3.Size = new Size(322, 46);
            flowLayoutPanel3.TabIndex = 0;
            // 
            // useRealtimeDebugging
            // 
            this.useRealtimeDebugging.AutoSize = true;
            this.useRealtimeDebugging.Location = new Point(3, 3);
            this.useRealtimeDebugging.Name = "useRealtimeDebugging";
            this.useRealtimeDebugging.Size = new Size(146, 17);
            this.useRealtimeDebugging.TabIndex = 0;
            this.useRealtimeDebugging.Text = "Use &Real-Time Debugging";
            this.useRealtimeDebugging.UseVisualStyleBackColor = true;
            // 
            // disableWarning
            // 
            this.disableWarning.AutoSize = true;
            this.disableWarning.Location = new Point(3, 26);
            this.disableWarning.Name = "disableWarning";
            this.disableWarning.Size = new Size(108, 17);
            this.disableWarning.TabIndex = 1;
            this.disableWarning.Text = "Disable &Warnings";
            this.disableWarning.UseVisualStyleBackColor = true;
            // 
            // flowLayoutPanel4
            // 
            flowLayoutPanel4.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            flowLayoutPanel4.AutoSize = true;
            flowLayoutPanel4.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowLayoutPanel4.Controls.Add(cancelButton);
            flowLayoutPanel4.Controls.Add(okButton);
            flowLayoutPanel4.FlowDirection = FlowDirection.RightToLeft;
            flowLayoutPanel4.Location = new Point(0, 266);
            flowLayoutPanel4.Margin = new Padding(0, 9, 0, 0);
            flowLayoutPanel4.Name = "flowLayoutPanel4";
            flowLayoutPanel4.Size = new Size(340, 29);
            flowLayoutPanel4.TabIndex = 3;
            // 
            // cancelButton
            // 
            cancelButton.AutoSize = true;
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(262, 3);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(75, 23);
            cancelButton.TabIndex = 1;
            cancelButton.Text = "Cancel";
            cancelButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            okButton.AutoSize = true;
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(181, 3);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.TabIndex = 0;
            okButton.Text = "OK";
            okButton.UseVisualStyleBackColor = true;
            // 
            // SetupForm
            // 
            this.AcceptButton = okButton;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.CancelButton = cancelButton;
            this.ClientSize = new Size(352, 310);
            this.Controls.Add(flowLayoutPanel1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SetupForm";
            this.Padding = new Padding(6, 6, 6, 9);
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Target Setup";
            flowLayoutPanel1.ResumeLayout(false);
            flowLayoutPanel1.PerformLayout();
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            groupBox2.ResumeLayout(false);
            groupBox2.PerformLayout();
            flowLayoutPanel2.ResumeLayout(false);
            flowLayoutPanel2.PerformLayout();
            groupBox3.ResumeLayout(false);
            groupBox3.PerformLayout();
            flowLayoutPanel3.ResumeLayout(false);
            flowLayoutPanel3.PerformLayout();
            flowLayoutPanel4.ResumeLayout(false);
            flowLayoutPanel4.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
        /// <summary>
        /// Enables the board choice and the connector box as the Enable* properties ask. Both
        /// start enabled, so a caller that sets neither gets the full dialog.
        /// </summary>
        private void UpdateUI() {
            // Only the enabled state changes; the values stay as set. The limited dialog in Module1
            // turns both off.
            selectDevice.Enabled = deviceSelectionEnabled;
            useProgrammingConnector.Enabled = connectorSelectionEnabled;
        }
        private void selectDevice_Click(object sender, EventArgs e) {
            try {
                using(DeviceSelectionForm form = new DeviceSelectionForm()) {
                    // The serial changes only when a board is confirmed. Cancel, or OK with no
                    // board listed, keeps the current one.
                    if(form.ShowDialog(this) == DialogResult.OK && form.SelectedBoard != null) {
                        // Only the serial text changes; the connector box and cache options keep
                        // their values.
                        currentSerialNumber.Text = form.SelectedBoard.SerialNumber;
                    }
                }
            } catch(Exception exception) {
                // Failures from listing the boards or from the selection dialog are reported here,
                // and the setup dialog stays open with the previous serial.
                Messages.Error("Could not list the connected boards.", exception);
            }
        }
        /// <summary>
        /// The constructor's failure path calls base.Dispose directly and so bypasses this
        /// override.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing) {
                // The finally block ensures the base form is disposed even if releasing the
                // components throws.
                try { DisposeComponents(); }finally { base.Dispose(disposing); }
            }
            else base.Dispose(disposing);
        }
    }
}
