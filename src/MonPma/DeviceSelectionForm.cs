/*
 * Shows a modal dialog that lists the connected master boards in a drop-down with the identity
 * details of the selected one. The constructor gives the shared MasterBoardManager the form's
 * handle and its connect and disconnect handlers, then lists the boards already present; Dispose
 * undoes that registration. AddBoard reads each board's extended info through port A and skips
 * boards already listed. UpdateUI refreshes the labels and enables OK only while a board is
 * selected, and callers read SelectedBoard and UseAsDefault after the dialog closes.
 */
namespace MonPma
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;
	using Nuclear;
	using UsbRfKitLib;

	public class DeviceSelectionForm : Form
	{
		private ComboBox pmaUsbRfKitList;
		private Label currentBoardSerialnumber;
		private CheckBox useAsDefault;
		private Button okButton;
		private Label currentBoardInfo;
		private Label currentBoardTargetInfo;
		private Label currentBoardTargetUid;
		private Container components;

		public DeviceSelectionForm()
		{
			try
			{
				InitializeComponent();
				MasterBoardManager manager = MasterBoardManager.Instance;
				// The handlers are attached before Enabled is set, so boards reported from then on
				// reach AddBoard, whose duplicate check keeps a board from being listed twice if
				// it is also returned below.
				manager.WindowHandle = this.Handle;
				manager.MasterBoardConnected += OnMasterBoardConnected;
				manager.MasterBoardDisconnected += OnMasterBoardDisconnected;
				manager.IsMessageFilteringEnabled = true;
				manager.Enabled = true;

				MasterBoard[] boards = manager.GetConnectedMasterBoards();
				for (int i = 0; i < boards.Length; ++i)
				{
					AddBoard(boards[i]);
				}
			}
			catch
			{
				// Disposes the half-built form, detaching it from the manager, before rethrowing.
				Dispose(true);
				throw;
			}
		}

		/// <summary>
		/// Null when the list has no selection, for example after every board was unplugged.
		/// </summary>
		public MasterBoard SelectedBoard
		{
			get
			{
				if (pmaUsbRfKitList.SelectedIndex != -1)
				{
					return ((DisplayItem)pmaUsbRfKitList.SelectedItem).Board;
				}

				return null;
			}
		}

		public bool UseAsDefault
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return useAsDefault.Checked;
			}
		}

		private void ReleaseResources()
		{
			MasterBoardManager manager = MasterBoardManager.Instance;
			manager.WindowHandle = IntPtr.Zero;
			manager.MasterBoardConnected -= OnMasterBoardConnected;
			manager.MasterBoardDisconnected -= OnMasterBoardDisconnected;
			manager.IsMessageFilteringEnabled = false;

			if (components != null)
			{
				components.Dispose();
			}
		}

		/// <summary>
		/// The finally runs the base disposal even if unhooking from the manager throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					ReleaseResources();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}

		private void OnMasterBoardConnected(object sender, MasterBoardChangedEventArgs args)
		{
			AddBoard(args.MasterBoard);
		}

		private void OnMasterBoardDisconnected(object sender, MasterBoardChangedEventArgs args)
		{
			// The item to remove is built fresh with no extended info, so the match depends on how
			// DisplayItem compares items.
			pmaUsbRfKitList.Items.Remove(new DisplayItem(args.MasterBoard, null));

			// Removing the selected board leaves no selection, so the first remaining board is
			// picked.
			if (pmaUsbRfKitList.SelectedIndex == -1 && pmaUsbRfKitList.Items.Count > 0)
			{
				pmaUsbRfKitList.SelectedIndex = 0;
			}

			UpdateUI();
		}

		private void OnSelectedMasterBoardChanged(object sender, EventArgs e)
		{
			UpdateUI();
		}

		private void UpdateUI()
		{
			if (pmaUsbRfKitList.SelectedIndex != -1 && pmaUsbRfKitList.Items.Count > 0)
			{
				DisplayItem item = (DisplayItem)pmaUsbRfKitList.SelectedItem;
				currentBoardSerialnumber.Text = item.Board.SerialNumber;

				if (item.ExtendedInfo != null)
				{
					DateTime productionDate = item.ExtendedInfo.ProductionDate;
					currentBoardInfo.Text = String.Format("{0:d} (Rev. {1})", productionDate, item.ExtendedInfo.BoardRevision.ToString(2));

					// Shows the manufacturer revision as four hex digits, the ASIC revision as two
					// and the UID as six, so a UID of 0x12AB prints as 0012AB.
					currentBoardTargetInfo.Text = String.Format("{0:X4} (ASIC Rev. {1:X2})", item.ExtendedInfo.ManufacturerRevisionNumber, item.ExtendedInfo.AsicRevisionNumber);
					currentBoardTargetUid.Text = String.Format("{0:X6}", item.ExtendedInfo.PmaUid);
				}
				else
				{
					currentBoardInfo.Text = "-";
					currentBoardTargetInfo.Text = "-";
					currentBoardTargetUid.Text = "-";
				}

				okButton.Enabled = true;
				useAsDefault.Enabled = true;
			}
			else
			{
				currentBoardSerialnumber.Text = "-";
				currentBoardInfo.Text = "-";
				currentBoardTargetInfo.Text = "-";
				currentBoardTargetUid.Text = "-";

				okButton.Enabled = false;
				useAsDefault.Enabled = false;
			}
		}

		/// <summary>
		/// Port A is opened only to fetch the extended info and is closed in the finally even on
		/// failure; any error leaves the info null, and the board is still listed with dashes for
		/// its details.
		/// </summary>
		private void AddBoard(MasterBoard board)
		{
			UsbRfKitExtendedInfo extendedInfo = null;

			try
			{
				try
				{
					board.OpenPortA();
					extendedInfo = board.GetExtendedInfo();
				}
				catch (Exception)
				{
				}
			}
			finally
			{
				board.ClosePortA();
			}

			DisplayItem item = new DisplayItem(board, extendedInfo);

			if (!pmaUsbRfKitList.Items.Contains(item))
			{
				// add serialnumber to selection list
				{
					int index = pmaUsbRfKitList.Items.Add(item);

					// A new board is selected only when nothing is selected yet; later boards
					// leave the current choice alone.
					if (pmaUsbRfKitList.SelectedIndex == -1)
					{
						pmaUsbRfKitList.SelectedIndex = index;
						UpdateUI();
					}
				}
			}
		}

		private void InitializeComponent()
		{
			pmaUsbRfKitList = new ComboBox();
			currentBoardSerialnumber = new Label();
			useAsDefault = new CheckBox();
			okButton = new Button();
			currentBoardInfo = new Label();
			currentBoardTargetInfo = new Label();
			currentBoardTargetUid = new Label();

			FlowLayoutPanel flowLayoutPanel1 = new FlowLayoutPanel();
			GroupBox groupBox4 = new GroupBox();
			TableLayoutPanel tableLayoutPanel1 = new TableLayoutPanel();
			Label label7 = new Label();
			Label label8 = new Label();
			Label label9 = new Label();
			Label label10 = new Label();
			FlowLayoutPanel flowLayoutPanel5 = new FlowLayoutPanel();
			Button cancelButton = new Button();

			// SuspendLayout
			{
				flowLayoutPanel1.SuspendLayout();
				groupBox4.SuspendLayout();
				tableLayoutPanel1.SuspendLayout();
				flowLayoutPanel5.SuspendLayout();
				this.SuspendLayout();
			}

			flowLayoutPanel1.AutoSize = true;
			flowLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			flowLayoutPanel1.Controls.Add(groupBox4);
			flowLayoutPanel1.Controls.Add(useAsDefault);
			flowLayoutPanel1.Controls.Add(flowLayoutPanel5);
			flowLayoutPanel1.Dock = DockStyle.Fill;
			flowLayoutPanel1.FlowDirection = FlowDirection.TopDown;
			flowLayoutPanel1.Location = new Point(6, 6);
			flowLayoutPanel1.Name = "flowLayoutPanel1";
			flowLayoutPanel1.Size = new Size(306, 210);
			flowLayoutPanel1.TabIndex = 0;

			groupBox4.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			groupBox4.AutoSize = true;
			groupBox4.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			groupBox4.Controls.Add(tableLayoutPanel1);
			groupBox4.Location = new Point(3, 3);
			groupBox4.Name = "groupBox4";
			groupBox4.Padding = new Padding(6);
			groupBox4.Size = new Size(292, 139);
			groupBox4.TabIndex = 8;
			groupBox4.TabStop = false;
			groupBox4.Text = "Board Identification";

			tableLayoutPanel1.AutoSize = true;
			tableLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			tableLayoutPanel1.ColumnCount = 2;
			tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle());
			tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
			tableLayoutPanel1.Controls.Add(pmaUsbRfKitList, 0, 0);
			tableLayoutPanel1.Controls.Add(label7, 0, 1);
			tableLayoutPanel1.Controls.Add(label8, 0, 2);
			tableLayoutPanel1.Controls.Add(label9, 0, 3);
			tableLayoutPanel1.Controls.Add(label10, 0, 4);
			tableLayoutPanel1.Controls.Add(currentBoardSerialnumber, 1, 1);
			tableLayoutPanel1.Controls.Add(currentBoardInfo, 1, 2);
			tableLayoutPanel1.Controls.Add(currentBoardTargetInfo, 1, 3);
			tableLayoutPanel1.Controls.Add(currentBoardTargetUid, 1, 4);
			tableLayoutPanel1.Dock = DockStyle.Fill;
			tableLayoutPanel1.Location = new Point(6, 19);
			tableLayoutPanel1.Margin = new Padding(0);
			tableLayoutPanel1.Name = "tableLayoutPanel1";
			tableLayoutPanel1.RowCount = 5;
			tableLayoutPanel1.RowStyles.Add(new RowStyle());
			tableLayoutPanel1.RowStyles.Add(new RowStyle());
			tableLayoutPanel1.RowStyles.Add(new RowStyle());
			tableLayoutPanel1.RowStyles.Add(new RowStyle());
			tableLayoutPanel1.RowStyles.Add(new RowStyle());
			tableLayoutPanel1.Size = new Size(280, 114);
			tableLayoutPanel1.TabIndex = 0;
			tableLayoutPanel1.SetColumnSpan(pmaUsbRfKitList, 2);

			pmaUsbRfKitList.DropDownStyle = ComboBoxStyle.DropDownList;
			pmaUsbRfKitList.FormattingEnabled = true;
			pmaUsbRfKitList.Location = new Point(3, 3);
			pmaUsbRfKitList.Margin = new Padding(3, 3, 3, 6);
			pmaUsbRfKitList.Name = "pmaUsbRfKitList";
			pmaUsbRfKitList.Size = new Size(274, 21);
			pmaUsbRfKitList.TabIndex = 0;
			pmaUsbRfKitList.SelectedIndexChanged += OnSelectedMasterBoardChanged;

			label7.AutoSize = true;
			label7.Location = new Point(4, 34);
			label7.Margin = new Padding(4);
			label7.MinimumSize = new Size(90, 0);
			label7.Name = "label7";
			label7.Size = new Size(90, 13);
			label7.TabIndex = 1;
			label7.Text = "Serialnumber:";

			label8.AutoSize = true;
			label8.Location = new Point(4, 55);
			label8.Margin = new Padding(4);
			label8.MinimumSize = new Size(90, 0);
			label8.Name = "label8";
			label8.Size = new Size(90, 13);
			label8.TabIndex = 1;
			label8.Text = "Production Date:";

			label9.AutoSize = true;
			label9.Location = new Point(4, 76);
			label9.Margin = new Padding(4);
			label9.MinimumSize = new Size(90, 0);
			label9.Name = "label9";
			label9.Size = new Size(90, 13);
			label9.TabIndex = 1;
			label9.Text = "Target Revision:";

			label10.AutoSize = true;
			label10.Location = new Point(4, 97);
			label10.Margin = new Padding(4);
			label10.MinimumSize = new Size(90, 0);
			label10.Name = "label10";
			label10.Size = new Size(90, 13);
			label10.TabIndex = 1;
			label10.Text = "Target UID:";

			currentBoardSerialnumber.AutoSize = true;
			currentBoardSerialnumber.Location = new Point(102, 34);
			currentBoardSerialnumber.Margin = new Padding(4);
			currentBoardSerialnumber.Name = "currentBoardSerialnumber";
			currentBoardSerialnumber.Size = new Size(10, 13);
			currentBoardSerialnumber.TabIndex = 1;
			currentBoardSerialnumber.Text = "-";

			useAsDefault.AutoSize = true;
			useAsDefault.Checked = true;
			useAsDefault.CheckState = CheckState.Checked;
			useAsDefault.Location = new Point(3, 148);
			useAsDefault.Name = "useAsDefault";
			useAsDefault.Size = new Size(154, 17);
			useAsDefault.TabIndex = 10;
			useAsDefault.Text = "Use as default target board";
			useAsDefault.UseVisualStyleBackColor = true;

			// confirm button panel
			flowLayoutPanel5.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			flowLayoutPanel5.AutoSize = true;
			flowLayoutPanel5.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			flowLayoutPanel5.Controls.Add(cancelButton);
			flowLayoutPanel5.Controls.Add(okButton);
			flowLayoutPanel5.FlowDirection = FlowDirection.RightToLeft;
			flowLayoutPanel5.Location = new Point(0, 177);
			flowLayoutPanel5.Margin = new Padding(0, 9, 0, 0);
			flowLayoutPanel5.Name = "flowLayoutPanel5";
			flowLayoutPanel5.Size = new Size(298, 29);
			flowLayoutPanel5.TabIndex = 9;

			// cancel button
			cancelButton.AutoSize = true;
			cancelButton.DialogResult = DialogResult.Cancel;
			cancelButton.Location = new Point(220, 3);
			cancelButton.Name = "cancelButton";
			cancelButton.Size = new Size(75, 23);
			cancelButton.TabIndex = 1;
			cancelButton.Text = "Cancel";
			cancelButton.UseVisualStyleBackColor = true;

			// ok button
			okButton.AutoSize = true;
			okButton.DialogResult = DialogResult.OK;
			okButton.Location = new Point(139, 3);
			okButton.Name = "okButton";
			okButton.Size = new Size(75, 23);
			okButton.TabIndex = 0;
			okButton.Text = "OK";
			okButton.UseVisualStyleBackColor = true;

			currentBoardInfo.AutoSize = true;
			currentBoardInfo.Location = new Point(102, 55);
			currentBoardInfo.Margin = new Padding(4);
			currentBoardInfo.Name = "currentBoardInfo";
			currentBoardInfo.Size = new Size(10, 13);
			currentBoardInfo.TabIndex = 1;
			currentBoardInfo.Text = "-";

			currentBoardTargetInfo.AutoSize = true;
			currentBoardTargetInfo.Location = new Point(102, 76);
			currentBoardTargetInfo.Margin = new Padding(4);
			currentBoardTargetInfo.Name = "currentBoardTargetInfo";
			currentBoardTargetInfo.Size = new Size(10, 13);
			currentBoardTargetInfo.TabIndex = 1;
			currentBoardTargetInfo.Text = "-";

			currentBoardTargetUid.AutoSize = true;
			currentBoardTargetUid.Location = new Point(102, 97);
			currentBoardTargetUid.Margin = new Padding(4);
			currentBoardTargetUid.Name = "currentBoardTargetUid";
			currentBoardTargetUid.Size = new Size(10, 13);
			currentBoardTargetUid.TabIndex = 1;
			currentBoardTargetUid.Text = "-";

			this.AcceptButton = okButton;
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.AutoSize = true;
			this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			this.CancelButton = cancelButton;
			this.ClientSize = new Size(318, 225);
			this.Controls.Add(flowLayoutPanel1);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DeviceSelectionForm";
			this.Padding = new Padding(6, 6, 6, 9);
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Select Target Device";

			// ResumeLayout
			{
				flowLayoutPanel1.ResumeLayout(false);
				flowLayoutPanel1.PerformLayout();
				groupBox4.ResumeLayout(false);
				groupBox4.PerformLayout();
				tableLayoutPanel1.ResumeLayout(false);
				tableLayoutPanel1.PerformLayout();
				flowLayoutPanel5.ResumeLayout(false);
				flowLayoutPanel5.PerformLayout();
				this.ResumeLayout(false);
				this.PerformLayout();
			}
		}
	}
}
