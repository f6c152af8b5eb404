/*
 * Modal dialog that collects flash download settings: which hex file to use (the project's or a
 * custom path) and whether to erase, lock, program, verify and run. Each public property reads or
 * writes a control directly, and every setter calls UpdateUI. The CheckedChanged handlers also
 * call UpdateUI, which reapplies the rules that link the controls and can clear values that were
 * set earlier. Because of this, callers must set the controlling option before the options that
 * depend on it. The OK and Cancel buttons carry DialogResult values, so the caller reads the
 * properties after ShowDialog returns.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MonPma {
    public class FlashDownloadForm : Form {
        private System.Windows.Forms.RadioButton useProjectHexFile;
        private System.Windows.Forms.RadioButton useCustomHexFile;
        private System.Windows.Forms.TextBox customHexFilePath;
        private System.Windows.Forms.Button selectCustomHexFile;
        private System.Windows.Forms.CheckBox useProgrammingConnector;
        private System.Windows.Forms.CheckBox eraseFlash;
        private System.Windows.Forms.CheckBox eraseCodeSector;
        private System.Windows.Forms.CheckBox eraseUserDataSector1;
        private System.Windows.Forms.CheckBox eraseUserDataSector2;
        private System.Windows.Forms.CheckBox programFlash;
        private System.Windows.Forms.CheckBox verifyFlash;
        private System.Windows.Forms.CheckBox runAfterDownload;
        private System.Windows.Forms.CheckBox lockSector0;
        private System.Windows.Forms.CheckBox lockSector1;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// If InitializeComponent or UpdateUI throws, the partly built form is disposed and the
        /// exception is rethrown.
        /// </summary>
        public FlashDownloadForm() {
            try {
                InitializeComponent();
                // Applies the starting rules to the designer defaults. The project file is
                // selected and erase and connector are off, so the path box and all sector and
                // lock boxes start disabled.
                UpdateUI();
            } catch(Exception) {
                base.Dispose(true);
                throw;
            }
        }

        public bool UseProjectHexFile {
            get {
                return useProjectHexFile.Checked;
            }
            // Sets both radio buttons explicitly. Each CheckedChanged event also runs UpdateUI,
            // and UpdateUI gives the same result however many times it runs.
            set {
                useProjectHexFile.Checked = value;
                useCustomHexFile.Checked = !value;
                UpdateUI();
            }
        }
        public string CustomHexFilePath {
            get {
                return customHexFilePath.Text;
            }
            // UpdateUI empties the path while UseProjectHexFile is true, so set UseProjectHexFile
            // to false first or this value is lost.
            set {
                customHexFilePath.Text = value;
                UpdateUI();
            }
        }
        public bool UseProgrammingConnector {
            get {
                return useProgrammingConnector.Checked;
            }
            set {
                useProgrammingConnector.Checked = value;
                UpdateUI();
            }
        }
        public bool EraseFlash {
            get {
                return eraseFlash.Checked;
            }
            set {
                eraseFlash.Checked = value;
                UpdateUI();
            }
        }
        /// <summary>
        /// Keeps true only if EraseFlash is already true. Otherwise UpdateUI clears it at once. The
        /// same holds for both user data sector properties.
        /// </summary>
        public bool EraseCodeSector {
            get {
                return eraseCodeSector.Checked;
            }
            set {
                eraseCodeSector.Checked = value;
                UpdateUI();
            }
        }
        public bool EraseUserDataSector1 {
            get {
                return eraseUserDataSector1.Checked;
            }
            set {
                eraseUserDataSector1.Checked = value;
                UpdateUI();
            }
        }
        public bool EraseUserDataSector2 {
            get {
                return eraseUserDataSector2.Checked;
            }
            set {
                eraseUserDataSector2.Checked = value;
                UpdateUI();
            }
        }
        /// <summary>
        /// Keeps true only while UseProgrammingConnector is true.
        /// </summary>
        public bool LockSector0 {
            get {
                return lockSector0.Checked;
            }
            set {
                lockSector0.Checked = value;
                UpdateUI();
            }
        }
        /// <summary>
        /// Keeps true only when UseProgrammingConnector and LockSector0 are both true. Otherwise
        /// the last block of UpdateUI clears it.
        /// </summary>
        public bool LockSector1 {
            get {
                return lockSector1.Checked;
            }
            set {
                lockSector1.Checked = value;
                UpdateUI();
            }
        }
        public bool ProgramFlash {
            get {
                return programFlash.Checked;
            }
            set {
                programFlash.Checked = value;
                UpdateUI();
            }
        }
        public bool VerifyFlash {
            get {
                return verifyFlash.Checked;
            }
            set {
                verifyFlash.Checked = value;
                UpdateUI();
            }
        }
        public bool RunAfterDownload {
            get {
                return runAfterDownload.Checked;
            }
            set {
                runAfterDownload.Checked = value;
                UpdateUI();
            }
        }
        /// <summary>
        /// Disposes the designer container if one was created. It stays null unless something
        /// assigns it.
        /// </summary>
        private void DisposeComponents() {
            if(components != null) {
                components.Dispose();
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Only five controls get CheckedChanged handlers here: both radio buttons, the connector,
        /// erase flash and sector-0 lock. Changes to any other box do not re-run UpdateUI.
        /// </summary>
        protected void InitializeComponent() {
            ComponentResourceManager resources;
            FlowLayoutPanel flowLayoutPanel1;
            FlowLayoutPanel flowLayoutPanel2;
            FlowLayoutPanel flowLayoutPanel3;
            FlowLayoutPanel flowLayoutPanel4;
            GroupBox groupBox1;
            GroupBox groupBox2;
            TableLayoutPanel tableLayoutPanel1;
            Label label1;
            Button cancelButton;
            Button okButton;
            resources = new ComponentResourceManager(typeof(FlashDownloadForm));
            this.useProjectHexFile = new RadioButton();
            this.useCustomHexFile = new RadioButton();
            this.customHexFilePath = new TextBox();
            this.selectCustomHexFile = new Button();
            this.useProgrammingConnector = new CheckBox();
            this.eraseFlash = new CheckBox();
            this.eraseCodeSector = new CheckBox();
            this.eraseUserDataSector1 = new CheckBox();
            this.eraseUserDataSector2 = new CheckBox();
            this.programFlash = new CheckBox();
            this.verifyFlash = new CheckBox();
            this.runAfterDownload = new CheckBox();
            this.lockSector0 = new CheckBox();
            this.lockSector1 = new CheckBox();
            flowLayoutPanel1 = new FlowLayoutPanel();
            groupBox1 = new GroupBox();
            flowLayoutPanel2 = new FlowLayoutPanel();
            flowLayoutPanel3 = new FlowLayoutPanel();
            groupBox2 = new GroupBox();
            tableLayoutPanel1 = new TableLayoutPanel();
            label1 = new Label();
            flowLayoutPanel4 = new FlowLayoutPanel();
            cancelButton = new Button();
            okButton = new Button();
            flowLayoutPanel1.SuspendLayout();
            groupBox1.SuspendLayout();
            flowLayoutPanel2.SuspendLayout();
            flowLayoutPanel3.SuspendLayout();
            groupBox2.SuspendLayout();
            tableLayoutPanel1.SuspendLayout();
            flowLayoutPanel4.SuspendLayout();
            this.SuspendLayout();
            // 
            // flowLayoutPanel1
            // 
            flowLayoutPanel1.AutoSize = true;
            flowLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowLayoutPanel1.Controls.Add(groupBox1);
            flowLayoutPanel1.Controls.Add(groupBox2);
            flowLayoutPanel1.Controls.Add(flowLayoutPanel4);
            flowLayoutPanel1.Dock = DockStyle.Fill;
            flowLayoutPanel1.FlowDirection = FlowDirection.TopDown;
            flowLayoutPanel1.Location = new Point(6, 6);
            flowLayoutPanel1.Margin = new Padding(0);
            flowLayoutPanel1.Name = "flowLayoutPanel1";
            flowLayoutPanel1.Size = new Size(359, 386);
            flowLayoutPanel1.TabIndex = 0;
            // 
            // groupBox1
            // 
            groupBox1.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
            groupBox1.AutoSize = true;
            groupBox1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            groupBox1.Controls.Add(flowLayoutPanel2);
            groupBox1.Location = new Point(3, 3);
            groupBox1.Name = "groupBox1";
            groupBox1.Padding = new Padding(6);
            groupBox1.Size = new Size(337, 101);
            groupBox1.TabIndex = 0;
            groupBox1.TabStop = false;
            groupBox1.Text = "Hex File";
            // 
            // flowLayoutPanel2
            // 
            flowLayoutPanel2.AutoSize = true;
            flowLayoutPanel2.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowLayoutPanel2.Controls.Add(useProjectHexFile);
            flowLayoutPanel2.Controls.Add(useCustomHexFile);
            flowLayoutPanel2.Controls.Add(flowLayoutPanel3);
            flowLayoutPanel2.Dock = DockStyle.Fill;
            flowLayoutPanel2.FlowDirection = FlowDirection.TopDown;
            flowLayoutPanel2.Location = new Point(6, 19);
            flowLayoutPanel2.Margin = new Padding(0);
            flowLayoutPanel2.Name = "flowLayoutPanel2";
            flowLayoutPanel2.Size = new Size(325, 76);
            flowLayoutPanel2.TabIndex = 0;
            // 
            // useProjectHexFile
            // 
            this.useProjectHexFile.AutoSize = true;
            this.useProjectHexFile.Checked = true;
            this.useProjectHexFile.Location = new Point(3, 3);
            this.useProjectHexFile.Name = "useProjectHexFile";
            this.useProjectHexFile.Size = new Size(121, 17);
            this.useProjectHexFile.TabIndex = 0;
            this.useProjectHexFile.TabStop = true;
            this.useProjectHexFile.Text = "Use &Project Hex File";
            this.useProjectHexFile.UseVisualStyleBackColor = true;
            this.useProjectHexFile.CheckedChanged += new EventHandler(this.useProjectHexFile_CheckedChanged);
            // 
            // useCustomHexFile
            // 
            this.useCustomHexFile.AutoSize = true;
            this.useCustomHexFile.Location = new Point(3, 26);
            this.useCustomHexFile.Name = "useCustomHexFile";
            this.useCustomHexFile.Size = new Size(123, 17);
            this.useCustomHexFile.TabIndex = 1;
            this.useCustomHexFile.Text = "Use &Custom Hex File";
            this.useCustomHexFile.UseVisualStyleBackColor = true;
            this.useCustomHexFile.CheckedChanged += new EventHandler(this.useCustomHexFile_CheckedChanged);
            // 
            // flowLayoutPanel3
            // 
            flowLayoutPanel3.AutoSize = true;
            flowLayoutPanel3.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowLayoutPanel3.Controls.Add(customHexFilePath);
            flowLayoutPanel3.Controls.Add(selectCustomHexFile);
            flowLayoutPanel3.Location = new Point(0, 46);
            flowLayoutPanel3.Margin = new Padding(0);
            flowLayoutPanel3.Name = "flowLayoutPanel3";
            flowLayoutPanel3.Padding = new Padding(18, 0, 0, 0);
            flowLayoutPanel3.Size = new Size(325, 30);
            flowLayoutPanel3.TabIndex = 1;
            // 
            // customHexFilePath
            // 
            customHexFilePath.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            customHexFilePath.AutoCompleteSource = AutoCompleteSource.FileSystem;
            customHexFilePath.Location = new Point(21, 5);
            customHexFilePath.Margin = new Padding(3, 5, 3, 3);
            customHexFilePath.Name = "customHexFilePath";
            customHexFilePath.Size = new Size(269, 20);
            customHexFilePath.TabIndex = 0;
            // 
            // selectCustomHexFile
            // 
            selectCustomHexFile.Image = (Image)resources.GetObject("selectCustomHexFile.Image");
            selectCustomHexFile.Location = new Point(296, 3);
            selectCustomHexFile.Name = "selectCustomHexFile";
            selectCustomHexFile.Size = new Size(26, 24);
            selectCustomHexFile.TabIndex = 1;
            selectCustomHexFile.UseVisualStyleBackColor = true;
            selectCustomHexFile.Click += new EventHandler(this.selectCustomHexFile_Click);
            // 
            // groupBox2
            // 
            groupBox2.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
            groupBox2.AutoSize = true;
            groupBox2.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            groupBox2.Controls.Add(tableLayoutPanel1);
            groupBox2.Location = new Point(3, 110);
            groupBox2.Name = "groupBox2";
            groupBox2.Padding = new Padding(6);
            groupBox2.Size = new Size(337, 199);
            groupBox2.TabIndex = 1;
            groupBox2.TabStop = false;
            groupBox2.Text = "Flash Download Options";
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.AutoSize = true;
            tableLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tableLayoutPanel1.ColumnCount = 3;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
            tableLayoutPanel1.Controls.Add(useProgrammingConnector, 0, 0);
            tableLayoutPanel1.Controls.Add(eraseFlash, 0, 2);
            tableLayoutPanel1.Controls.Add(eraseCodeSector, 1, 2);
            tableLayoutPanel1.Controls.Add(eraseUserDataSector1, 1, 3);
            tableLayoutPanel1.Controls.Add(eraseUserDataSector2, 1, 4);
            tableLayoutPanel1.Controls.Add(programFlash, 0, 5);
            tableLayoutPanel1.Controls.Add(verifyFlash, 0, 6);
            tableLayoutPanel1.Controls.Add(runAfterDownload, 0, 7);
            tableLayoutPanel1.Controls.Add(lockSector0, 2, 2);
            tableLayoutPanel1.Controls.Add(lockSector1, 2, 3);
            tableLayoutPanel1.Controls.Add(label1, 2, 1);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(6, 19);
            tableLayoutPanel1.Margin = new Padding(0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 8;
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.RowStyles.Add(new RowStyle());
            tableLayoutPanel1.Size = new Size(325, 174);
            tableLayoutPanel1.TabIndex = 0;
            // 
            // useProgrammingConnector
            // 
            this.useProgrammingConnector.AutoSize = true;
            tableLayoutPanel1.SetColumnSpan(this.useProgrammingConnector, 3);
            this.useProgrammingConnector.Location = new Point(3, 3);
            this.useProgrammingConnector.Name = "useProgrammingConnector";
            this.useProgrammingConnector.Size = new Size(126, 17);
            this.useProgrammingConnector.TabIndex = 0;
            this.useProgrammingConnector.Text = "&Use GPIO Connector";
            this.useProgrammingConnector.UseVisualStyleBackColor = true;
            this.useProgrammingConnector.CheckedChanged += new EventHandler(this.useProgrammingConnector_CheckedChanged);
            // 
            // eraseFlash
            // 
            this.eraseFlash.AutoSize = true;
            this.eraseFlash.Location = new Point(3, 39);
            this.eraseFlash.Name = "eraseFlash";
            this.eraseFlash.Size = new Size(81, 17);
            this.eraseFlash.TabIndex = 1;
            this.eraseFlash.Text = "&Erase Flash";
            this.eraseFlash.UseVisualStyleBackColor = true;
            this.eraseFlash.CheckedChanged += new EventHandler(this.eraseFlash_CheckedChanged);
            // 
            // eraseCodeSector
            // 
            this.eraseCodeSector.AutoSize = true;
            this.eraseCodeSector.Location = new Point(102, 39);
            this.eraseCodeSector.Name = "eraseCodeSector";
            this.eraseCodeSector.Size = new Size(85, 17);
            this.eraseCodeSector.TabIndex = 2;
            this.eraseCodeSector.Text = "Code Sector";
            this.eraseCodeSector.UseVisualStyleBackColor = true;
            // 
            // eraseUserDataSector1
            // 
            this.eraseUserDataSector1.AutoSize = true;
            this.eraseUserDataSector1.Location = new Point(102, 62);
            this.eraseUserDataSector1.Name = "eraseUserDataSector1";
            this.eraseUserDataSector1.Size = new Size(114, 17);
            this.eraseUserDataSector1.TabIndex = 4;
            this.eraseUserDataSector1.Text = "User Data Sector I";
            this.eraseUserDataSector1.UseVisualStyleBackColor = true;
            // 
            // eraseUserDataSector2
            // 
            this.eraseUserDataSector2.AutoSize = true;
            this.eraseUserDataSector2.Location = new Point(102, 85);
            this.eraseUserDataSector2.Name = "eraseUserDataSector2";
            this.eraseUserDataSector2.Size = new Size(117, 17);
            this.eraseUserDataSector2.TabIndex = 6;
            this.eraseUserDataSector2.Text = "User Data Sector II";
            this.eraseUserDataSector2.UseVisualStyleBackColor = true;
            // 
            // programFlash
            // 
            this.programFlash.AutoSize = true;
            this.programFlash.Location = new Point(3, 108);
            this.programFlash.Name = "programFlash";
            this.programFlash.Size = new Size(93, 17);
            this.programFlash.TabIndex = 7;
            this.programFlash.Text = "&Program Flash";
            this.programFlash.UseVisualStyleBackColor = true;
            // 
            // verifyFlash
            // 
            this.verifyFlash.AutoSize = true;
            this.verifyFlash.Location = new Point(3, 131);
            this.verifyFlash.Name = "verifyFlash";
            this.verifyFlash.Size = new Size(80, 17);
            this.verifyFlash.TabIndex = 8;
            this.verifyFlash.Text = "&Verify Flash";
            this.verifyFlash.UseVisualStyleBackColor = true;
            // 
            // runAfterDownload
            // 
            this.runAfterDownload.AutoSize = true;
            tableLayoutPanel1.SetColumnSpan(this.runAfterDownload, 3);
            this.runAfterDownload.Location = new Point(3, 154);
            this.runAfterDownload.Name = "runAfterDownload";
            this.runAfterDownload.Size = new Size(193, 17);
            this.runAfterDownload.TabIndex = 9;
            this.runAfterDownload.Text = "&Run after Download (Normal Mode)";
            this.runAfterDownload.UseVisualStyleBackColor = true;
            // 
            // lockSector0
            // 
            this.lockSector0.Anchor = AnchorStyles.Top;
            this.lockSector0.AutoSize = true;
            this.lockSector0.Location = new Point(266, 39);
            this.lockSector0.Name = "lockSector0";
            this.lockSector0.Size = new Size(15, 14);
            this.lockSector0.TabIndex = 3;
            this.lockSector0.UseVisualStyleBackColor = true;
            this.lockSector0.CheckedChanged += new EventHandler(this.lockSector0_CheckedChanged);
            // 
            // lockSector1
            // 
            this.lockSector1.Anchor = AnchorStyles.Top;
            this.lockSector1.AutoSize = true;
            this.lockSector1.Location = new Point(266, 62);
            this.lockSector1.Name = "lockSector1";
            this.lockSector1.Size = new Size(15, 14);
            this.lockSector1.TabIndex = 5;
            this.lockSector1.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            label1.Anchor = AnchorStyles.None;
            label1.AutoSize = true;
            label1.Location = new Point(248, 23);
            label1.Name = "label1";
            label1.Size = new Size(50, 13);
            label1.TabIndex = 2;
            label1.Text = "Set Lock";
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
            flowLayoutPanel4.Location = new Point(0, 321);
            flowLayoutPanel4.Margin = new Padding(0, 9, 0, 0);
            flowLayoutPanel4.Name = "flowLayoutPanel4";
            flowLayoutPanel4.Size = new Size(343, 29);
            flowLayoutPanel4.TabIndex = 4;
            // 
            // cancelButton
            // 
            cancelButton.AutoSize = true;
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(265, 3);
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
            okButton.Location = new Point(184, 3);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.TabIndex = 0;
            okButton.Text = "OK";
            okButton.UseVisualStyleBackColor = true;
            // 
            // FlashDownloadForm
            // 
            this.AcceptButton = okButton;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.CancelButton = cancelButton;
            this.ClientSize = new Size(371, 401);
            this.Controls.Add(flowLayoutPanel1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FlashDownloadForm";
            this.Padding = new Padding(6, 6, 6, 9);
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Flash Download Settings";
            flowLayoutPanel1.ResumeLayout(false);
            flowLayoutPanel1.PerformLayout();
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            flowLayoutPanel2.ResumeLayout(false);
            flowLayoutPanel2.PerformLayout();
            flowLayoutPanel3.ResumeLayout(false);
            flowLayoutPanel3.PerformLayout();
            groupBox2.ResumeLayout(false);
            groupBox2.PerformLayout();
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            flowLayoutPanel4.ResumeLayout(false);
            flowLayoutPanel4.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
        /// <summary>
        /// Enforces the dependencies between controls. It is called from every setter and from the
        /// change handlers, so it must give the same result however often it runs.
        /// </summary>
        private void UpdateUI() {
            if(useProjectHexFile.Checked) {
                // Clearing the path means a custom path typed earlier is lost when the user
                // switches back to the project file.
                customHexFilePath.Text = "";
                customHexFilePath.Enabled = false;
                selectCustomHexFile.Enabled = false;
            }
            else {
                customHexFilePath.Enabled = true;
                selectCustomHexFile.Enabled = true;
            }
            if(eraseFlash.Checked) {
                // The boxes are auto-checked only when they were disabled, meaning erase has just
                // been turned on. Example: EraseFlash=true checks all three, then
                // EraseCodeSector=false stays false because the box is already enabled.
                if(eraseCodeSector.Enabled == false) {
                    eraseCodeSector.Enabled = true;
                    eraseCodeSector.Checked = true;
                }
                if(eraseUserDataSector1.Enabled == false) {
                    eraseUserDataSector1.Enabled = true;
                    eraseUserDataSector1.Checked = true;
                }
                if(eraseUserDataSector2.Enabled == false) {
                    eraseUserDataSector2.Enabled = true;
                    eraseUserDataSector2.Checked = true;
                }
            }
            else {
                eraseCodeSector.Checked = false;
                eraseCodeSector.Enabled = false;
                eraseUserDataSector1.Checked = false;
                eraseUserDataSector1.Enabled = false;
                eraseUserDataSector2.Checked = false;
                eraseUserDataSector2.Enabled = false;
            }
            if(useProgrammingConnector.Checked) {
                lockSector0.Enabled = true;
                lockSector1.Enabled = true;
            }
            else {
                lockSector0.Checked = false;
                lockSector0.Enabled = false;
                lockSector1.Checked = false;
                lockSector1.Enabled = false;
            }
            if(lockSector0.Checked) {
                lockSector1.Enabled = true;
            }
            else {
                lockSector1.Checked = false;
                lockSector1.Enabled = false;
            }
        }
        private void useProjectHexFile_CheckedChanged(object sender, EventArgs e) {
            UpdateUI();
        }
        private void useCustomHexFile_CheckedChanged(object sender, EventArgs e) {
            UpdateUI();
        }
        private void useProgrammingConnector_CheckedChanged(object sender, EventArgs e) {
            UpdateUI();
        }
        private void eraseFlash_CheckedChanged(object sender, EventArgs e) {
            UpdateUI();
        }
        private void lockSector0_CheckedChanged(object sender, EventArgs e) {
            UpdateUI();
        }
        /// <summary>
        /// Lets the user browse for an existing file, with a .hex filter first. If the user
        /// cancels, the current path is left unchanged.
        /// </summary>
        private void selectCustomHexFile_Click(object sender, EventArgs e) {
            using(OpenFileDialog of = new OpenFileDialog()) {
                of.CheckFileExists = true;
                of.DefaultExt = "hex";
                of.DereferenceLinks = true;
                of.Filter = "Hex files (*.hex)|*.hex|All files (*.*)|*.*";
                of.Multiselect = false;
                of.Title = "Select Hex File.";
                if(of.ShowDialog() == DialogResult.OK) {
                    customHexFilePath.Text = of.FileName;
                }
            }
        }
        /// <summary>
        /// When disposing, base.Dispose runs even if disposing the components throws.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing) {
                try { DisposeComponents(); }finally { base.Dispose(disposing); }
            }
            else base.Dispose(disposing);
        }
    }
}
