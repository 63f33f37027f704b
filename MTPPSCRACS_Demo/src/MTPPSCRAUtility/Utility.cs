/*
 * Drives a device through an IPADUtility instance: the constructor may open it at once, Open and
 * Close create and drop that instance, and the version and update buttons call into it only while
 * it exists. A firmware update records a start time and runs a one-second timer that refreshes the
 * end time until the instance stops reporting busy. The public UI setters check InvokeRequired and
 * re-enter through Invoke, so they can be called from other threads. WndProc keeps dragging of the
 * window inside RectangleLimit, which the constructor derives from the parent form.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace MTPPSCRAUtility
{
	/// Define a Windows Form that acts as a proxy to simplify functions call
	///
	public class Utility : System.Windows.Forms.Form
	{
		/// <summary>
		/// Index 0 is shown when the device is open, index 1 when it is not; updateDeviceOpenUI
		/// picks between them.
		/// </summary>
		public static string[] DISPLAY_VALUE = { "Open", "Not Open" };

		private const int MF_GRAYED = 0x00000001;
		private const int MF_DISABLED = 0x00000002;
		private const int MF_BYPOSITION = 0x0400;
		private const int MF_REMOVE = 0x1000;
		private const int SC_CLOSE = 0xF060;
		/// <summary>
		/// Win32 message ids that WndProc reacts to: a non-client left click, the start of the move
		/// loop and each move step.
		/// </summary>
		private const int WM_NCLBUTTONDOWN = 0xA1;
		private const int WM_SYSKEYDOWN = 0x0104;
		private const int WM_MOVING = 0x0216;
		private const int WM_ENTERSIZEMOVE = 0x0231;

		/******************************************************************/
		private IPADUtility mIPADUtil = null;

		/// <summary>
		/// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why timer_Tick
		/// writes the label through setEndTime.
		/// </summary>
		private System.Timers.Timer timer = new System.Timers.Timer();

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button btnUpdate;
		private System.Windows.Forms.TextBox txtFWFile;
		private System.Windows.Forms.Button btnBrowse;
		private System.Windows.Forms.Button btnGetFWVersion;
		private System.Windows.Forms.Button btnOpen;
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.Label lblFWVersion;
		private System.Windows.Forms.Label lblFWVersionValue;
		private System.Windows.Forms.TextBox txtFWVersion;
		private System.Windows.Forms.Label lblFWFile;
		private System.Windows.Forms.GroupBox grp_DevConnection;
		private System.Windows.Forms.RadioButton rb_tcpip;
		private System.Windows.Forms.RadioButton rb_usb;
		private System.Windows.Forms.GroupBox grp_ConnectionString;
		private System.Windows.Forms.Label lblTcpPort;
		private System.Windows.Forms.TextBox txtTcpIpAddr;
		private System.Windows.Forms.MaskedTextBox mskTcpPort;
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.TextBox txtDevStatus;
		private System.Windows.Forms.ProgressBar prgbarUpdateFW;
		private System.Windows.Forms.Label lblTimeEndValue;
		private System.Windows.Forms.Label lblTimeEnd;
		private System.Windows.Forms.Label lblTimeStartValue;
		private System.Windows.Forms.Label lblTimeStart;
		private System.Windows.Forms.RadioButton rbutUpdateNoRst;
		private System.Windows.Forms.RadioButton rbutUpdateRst;

		/// Constructor
		public Utility(Form RestrictToForm, Boolean UseBorders, bool deviceOpened, string deviceOpenString)
		{

				// Required for Windows Form Designer support
				InitializeComponent();

				// Get the "screen" our parent form is on
				RectangleLimit = RestrictToForm.Bounds;
				// If the parent hosts an MDI client area, the limit shrinks to that area, offset
				// by the area's position inside the parent's bounds.
				foreach(System.Windows.Forms.Control ctl in RestrictToForm.Controls)
				{
					if (ctl is System.Windows.Forms.MdiClient)
					{
						RectangleLimit.Offset(ctl.Bounds.X, ctl.Bounds.Y);
						RectangleLimit.Height = ctl.Bounds.Height;
						RectangleLimit.Width = ctl.Bounds.Width;
						break;
					}
				}

				// Shrinks the limit by the 3D border on every side; with a border of 2, an
				// 800-wide limit becomes 796 wide and moves 2 right and down.
				if (UseBorders)
				{
					int BorderWidth = System.Windows.Forms.SystemInformation.Border3DSize.Width;
					RectangleLimit.Offset(BorderWidth, BorderWidth);
					RectangleLimit.Height -= BorderWidth * 2;
					RectangleLimit.Width -= BorderWidth * 2;
				}
				
				if (deviceOpenString.Length >= 5)
				{
					var strLen = deviceOpenString.IndexOf("//");
					txtTcpIpAddr.Text = deviceOpenString.Substring(strLen + 2);
					rb_usb.Checked = deviceOpenString.StartsWith("USB");
					rb_tcpip.Checked = !rb_usb.Checked;

				}
				// Runs after parsing so openDevice reads the radio buttons just set.
				if (deviceOpened)
				{
					openDevice();
				}

		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout. USB and "Update No Reset" start checked, and the port box's "00" mask
		/// accepts at most two digits.
		/// </summary>
		private void InitializeComponent()
		{
			this.btnUpdate = new System.Windows.Forms.Button();
			this.txtFWFile = new System.Windows.Forms.TextBox();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.btnGetFWVersion = new System.Windows.Forms.Button();
			this.btnOpen = new System.Windows.Forms.Button();
			this.btnClose = new System.Windows.Forms.Button();
			this.lblFWVersion = new System.Windows.Forms.Label();
			this.lblFWVersionValue = new System.Windows.Forms.Label();
			this.txtFWVersion = new System.Windows.Forms.TextBox();
			this.lblFWFile = new System.Windows.Forms.Label();
			this.grp_DevConnection = new System.Windows.Forms.GroupBox();
			this.rb_tcpip = new System.Windows.Forms.RadioButton();
			this.rb_usb = new System.Windows.Forms.RadioButton();
			this.grp_ConnectionString = new System.Windows.Forms.GroupBox();
			this.lblTcpPort = new System.Windows.Forms.Label();
			this.txtTcpIpAddr = new System.Windows.Forms.TextBox();
			this.mskTcpPort = new System.Windows.Forms.MaskedTextBox();
			this.lblStatus = new System.Windows.Forms.Label();
			this.txtDevStatus = new System.Windows.Forms.TextBox();
			this.prgbarUpdateFW = new System.Windows.Forms.ProgressBar();
			this.lblTimeEndValue = new System.Windows.Forms.Label();
			this.lblTimeEnd = new System.Windows.Forms.Label();
			this.lblTimeStartValue = new System.Windows.Forms.Label();
			this.lblTimeStart = new System.Windows.Forms.Label();
			this.rbutUpdateNoRst = new System.Windows.Forms.RadioButton();
			this.rbutUpdateRst = new System.Windows.Forms.RadioButton();
			this.grp_DevConnection.SuspendLayout();
			this.grp_ConnectionString.SuspendLayout();
			this.SuspendLayout();
			// btnUpdate
			this.btnUpdate.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnUpdate.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.btnUpdate.Location = new System.Drawing.Point(523, 252);
			this.btnUpdate.Name = "btnUpdate";
			this.btnUpdate.Size = new System.Drawing.Size(160, 42);
			this.btnUpdate.TabIndex = 0;
			this.btnUpdate.Text = "Update Fimware";
			this.btnUpdate.UseVisualStyleBackColor = true;
			this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
			// txtFWFile
			this.txtFWFile.BackColor = System.Drawing.SystemColors.Control;
			this.txtFWFile.Enabled = false;
			this.txtFWFile.Location = new System.Drawing.Point(125, 77);
			this.txtFWFile.Name = "txtFWFile";
			this.txtFWFile.Size = new System.Drawing.Size(558, 20);
			this.txtFWFile.TabIndex = 1;
			// btnBrowse
			this.btnBrowse.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnBrowse.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.btnBrowse.Location = new System.Drawing.Point(12, 202);
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.Size = new System.Drawing.Size(144, 42);
			this.btnBrowse.TabIndex = 2;
			this.btnBrowse.Text = "Browse";
			this.btnBrowse.UseVisualStyleBackColor = true;
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			// btnGetFWVersion
			this.btnGetFWVersion.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnGetFWVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.btnGetFWVersion.Location = new System.Drawing.Point(523, 202);
			this.btnGetFWVersion.Name = "btnGetFWVersion";
			this.btnGetFWVersion.Size = new System.Drawing.Size(160, 42);
			this.btnGetFWVersion.TabIndex = 3;
			this.btnGetFWVersion.Text = "Get Firmware Version";
			this.btnGetFWVersion.UseVisualStyleBackColor = true;
			this.btnGetFWVersion.Click += new System.EventHandler(this.btnGetFWVersion_Click);
			// btnOpen
			this.btnOpen.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnOpen.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.btnOpen.Location = new System.Drawing.Point(181, 202);
			this.btnOpen.Name = "btnOpen";
			this.btnOpen.Size = new System.Drawing.Size(137, 42);
			this.btnOpen.TabIndex = 4;
			this.btnOpen.Text = "Open";
			this.btnOpen.UseVisualStyleBackColor = true;
			this.btnOpen.Click += new System.EventHandler(this.btnOpen_Click);
			// btnClose
			this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.btnClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.btnClose.Location = new System.Drawing.Point(348, 202);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(144, 42);
			this.btnClose.TabIndex = 5;
			this.btnClose.Text = "Close";
			this.btnClose.UseVisualStyleBackColor = true;
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// lblFWVersion
			this.lblFWVersion.AutoSize = true;
			this.lblFWVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblFWVersion.Location = new System.Drawing.Point(12, 43);
			this.lblFWVersion.Name = "lblFWVersion";
			this.lblFWVersion.Size = new System.Drawing.Size(107, 13);
			this.lblFWVersion.TabIndex = 6;
			this.lblFWVersion.Text = "Firmware Version:";
			// lblFWVersionValue
			this.lblFWVersionValue.AutoSize = true;
			this.lblFWVersionValue.Location = new System.Drawing.Point(156, 43);
			this.lblFWVersionValue.Name = "lblFWVersionValue";
			this.lblFWVersionValue.Size = new System.Drawing.Size(0, 13);
			this.lblFWVersionValue.TabIndex = 7;
			// txtFWVersion
			this.txtFWVersion.BackColor = System.Drawing.SystemColors.Control;
			this.txtFWVersion.Enabled = false;
			this.txtFWVersion.Location = new System.Drawing.Point(125, 43);
			this.txtFWVersion.Name = "txtFWVersion";
			this.txtFWVersion.Size = new System.Drawing.Size(389, 20);
			this.txtFWVersion.TabIndex = 8;
			// lblFWFile
			this.lblFWFile.AutoSize = true;
			this.lblFWFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblFWFile.Location = new System.Drawing.Point(12, 79);
			this.lblFWFile.Name = "lblFWFile";
			this.lblFWFile.Size = new System.Drawing.Size(85, 13);
			this.lblFWFile.TabIndex = 9;
			this.lblFWFile.Text = "Firmware File:";
			// grp_DevConnection
			this.grp_DevConnection.BackColor = System.Drawing.SystemColors.Control;
			this.grp_DevConnection.Controls.Add(this.rb_tcpip);
			this.grp_DevConnection.Controls.Add(this.rb_usb);
			this.grp_DevConnection.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.grp_DevConnection.ForeColor = System.Drawing.SystemColors.ControlText;
			this.grp_DevConnection.Location = new System.Drawing.Point(15, 122);
			this.grp_DevConnection.Name = "grp_DevConnection";
			this.grp_DevConnection.Size = new System.Drawing.Size(303, 65);
			this.grp_DevConnection.TabIndex = 82;
			this.grp_DevConnection.TabStop = false;
			this.grp_DevConnection.Text = "Device Connection method";
			// rb_tcpip
			this.rb_tcpip.AutoSize = true;
			this.rb_tcpip.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.rb_tcpip.ForeColor = System.Drawing.Color.Black;
			this.rb_tcpip.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.rb_tcpip.Location = new System.Drawing.Point(69, 18);
			this.rb_tcpip.Name = "rb_tcpip";
			this.rb_tcpip.Size = new System.Drawing.Size(61, 17);
			this.rb_tcpip.TabIndex = 28;
			this.rb_tcpip.Text = "TCP/IP";
			this.rb_tcpip.UseVisualStyleBackColor = true;
			// rb_usb
			this.rb_usb.AutoSize = true;
			this.rb_usb.Checked = true;
			this.rb_usb.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.rb_usb.ForeColor = System.Drawing.Color.Black;
			this.rb_usb.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.rb_usb.Location = new System.Drawing.Point(8, 18);
			this.rb_usb.Name = "rb_usb";
			this.rb_usb.Size = new System.Drawing.Size(47, 17);
			this.rb_usb.TabIndex = 27;
			this.rb_usb.TabStop = true;
			this.rb_usb.Text = "USB";
			this.rb_usb.UseVisualStyleBackColor = true;
			// grp_ConnectionString
			this.grp_ConnectionString.BackColor = System.Drawing.SystemColors.Control;
			this.grp_ConnectionString.Controls.Add(this.lblTcpPort);
			this.grp_ConnectionString.Controls.Add(this.txtTcpIpAddr);
			this.grp_ConnectionString.Controls.Add(this.mskTcpPort);
			this.grp_ConnectionString.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.grp_ConnectionString.ForeColor = System.Drawing.SystemColors.ControlText;
			this.grp_ConnectionString.Location = new System.Drawing.Point(324, 122);
			this.grp_ConnectionString.Name = "grp_ConnectionString";
			this.grp_ConnectionString.Size = new System.Drawing.Size(359, 65);
			this.grp_ConnectionString.TabIndex = 83;
			this.grp_ConnectionString.TabStop = false;
			this.grp_ConnectionString.Text = "Connection String";
			// lblTcpPort
			this.lblTcpPort.AutoSize = true;
			this.lblTcpPort.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lblTcpPort.Location = new System.Drawing.Point(286, 19);
			this.lblTcpPort.Margin = new System.Windows.Forms.Padding(3);
			this.lblTcpPort.Name = "lblTcpPort";
			this.lblTcpPort.Size = new System.Drawing.Size(34, 13);
			this.lblTcpPort.TabIndex = 90;
			this.lblTcpPort.Text = "Port:";
			this.lblTcpPort.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// txtTcpIpAddr
			this.txtTcpIpAddr.BackColor = System.Drawing.SystemColors.Window;
			this.txtTcpIpAddr.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.25F);
			this.txtTcpIpAddr.Location = new System.Drawing.Point(91, 16);
			this.txtTcpIpAddr.Name = "txtTcpIpAddr";
			this.txtTcpIpAddr.Size = new System.Drawing.Size(189, 18);
			this.txtTcpIpAddr.TabIndex = 88;
			this.txtTcpIpAddr.Text = "10.57.10.160";
			// mskTcpPort
			this.mskTcpPort.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.25F);
			this.mskTcpPort.Location = new System.Drawing.Point(321, 16);
			this.mskTcpPort.Mask = "00";
			this.mskTcpPort.Name = "mskTcpPort";
			this.mskTcpPort.Size = new System.Drawing.Size(22, 18);
			this.mskTcpPort.TabIndex = 87;
			this.mskTcpPort.Text = "26";
			this.mskTcpPort.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.mskTcpPort.ValidatingType = typeof(int);
			// lblStatus
			this.lblStatus.AutoSize = true;
			this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblStatus.Location = new System.Drawing.Point(12, 11);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(95, 13);
			this.lblStatus.TabIndex = 84;
			this.lblStatus.Text = "Device Status: ";
			// txtDevStatus
			this.txtDevStatus.BackColor = System.Drawing.SystemColors.Control;
			this.txtDevStatus.Enabled = false;
			this.txtDevStatus.Location = new System.Drawing.Point(125, 12);
			this.txtDevStatus.Name = "txtDevStatus";
			this.txtDevStatus.Size = new System.Drawing.Size(389, 20);
			this.txtDevStatus.TabIndex = 85;
			this.txtDevStatus.Text = "Not Open";
			// prgbarUpdateFW
			this.prgbarUpdateFW.Location = new System.Drawing.Point(12, 307);
			this.prgbarUpdateFW.Name = "prgbarUpdateFW";
			this.prgbarUpdateFW.Size = new System.Drawing.Size(669, 15);
			this.prgbarUpdateFW.TabIndex = 87;
			// lblTimeEndValue
			this.lblTimeEndValue.AutoSize = true;
			this.lblTimeEndValue.Location = new System.Drawing.Point(78, 284);
			this.lblTimeEndValue.Name = "lblTimeEndValue";
			this.lblTimeEndValue.Size = new System.Drawing.Size(53, 13);
			this.lblTimeEndValue.TabIndex = 100;
			this.lblTimeEndValue.Text = "12:00 AM";
			// lblTimeEnd
			this.lblTimeEnd.AutoSize = true;
			this.lblTimeEnd.Location = new System.Drawing.Point(11, 284);
			this.lblTimeEnd.Name = "lblTimeEnd";
			this.lblTimeEnd.Size = new System.Drawing.Size(58, 13);
			this.lblTimeEnd.TabIndex = 99;
			this.lblTimeEnd.Text = "End Time :";
			// lblTimeStartValue
			this.lblTimeStartValue.AutoSize = true;
			this.lblTimeStartValue.Location = new System.Drawing.Point(78, 264);
			this.lblTimeStartValue.Name = "lblTimeStartValue";
			this.lblTimeStartValue.Size = new System.Drawing.Size(53, 13);
			this.lblTimeStartValue.TabIndex = 98;
			this.lblTimeStartValue.Text = "12:00 AM";
			// lblTimeStart
			this.lblTimeStart.AutoSize = true;
			this.lblTimeStart.Location = new System.Drawing.Point(11, 264);
			this.lblTimeStart.Name = "lblTimeStart";
			this.lblTimeStart.Size = new System.Drawing.Size(61, 13);
			this.lblTimeStart.TabIndex = 97;
			this.lblTimeStart.Text = "Start Time :";
			// rbutUpdateNoRst
			this.rbutUpdateNoRst.AutoSize = true;
			this.rbutUpdateNoRst.Checked = true;
			this.rbutUpdateNoRst.Location = new System.Drawing.Point(292, 262);
			this.rbutUpdateNoRst.Name = "rbutUpdateNoRst";
			this.rbutUpdateNoRst.Size = new System.Drawing.Size(108, 17);
			this.rbutUpdateNoRst.TabIndex = 95;
			this.rbutUpdateNoRst.TabStop = true;
			this.rbutUpdateNoRst.Text = "Update No Reset";
			this.rbutUpdateNoRst.UseVisualStyleBackColor = true;
			// rbutUpdateRst
			this.rbutUpdateRst.AutoSize = true;
			this.rbutUpdateRst.Location = new System.Drawing.Point(181, 263);
			this.rbutUpdateRst.Name = "rbutUpdateRst";
			this.rbutUpdateRst.Size = new System.Drawing.Size(91, 17);
			this.rbutUpdateRst.TabIndex = 94;
			this.rbutUpdateRst.Text = "Update Reset";
			this.rbutUpdateRst.UseVisualStyleBackColor = true;
			// Utility
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(696, 334);
			this.Controls.Add(this.lblTimeEndValue);
			this.Controls.Add(this.lblTimeEnd);
			this.Controls.Add(this.lblTimeStartValue);
			this.Controls.Add(this.lblTimeStart);
			this.Controls.Add(this.rbutUpdateNoRst);
			this.Controls.Add(this.rbutUpdateRst);
			this.Controls.Add(this.prgbarUpdateFW);
			this.Controls.Add(this.btnBrowse);
			this.Controls.Add(this.txtDevStatus);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.grp_ConnectionString);
			this.Controls.Add(this.grp_DevConnection);
			this.Controls.Add(this.lblFWFile);
			this.Controls.Add(this.txtFWVersion);
			this.Controls.Add(this.lblFWVersionValue);
			this.Controls.Add(this.lblFWVersion);
			this.Controls.Add(this.btnClose);
			this.Controls.Add(this.btnOpen);
			this.Controls.Add(this.btnGetFWVersion);
			this.Controls.Add(this.txtFWFile);
			this.Controls.Add(this.btnUpdate);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "Utility";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "MTPPSCRA Utility";
			this.Load += new System.EventHandler(this.Utility_Load);
			this.grp_DevConnection.ResumeLayout(false);
			this.grp_DevConnection.PerformLayout();
			this.grp_ConnectionString.ResumeLayout(false);
			this.grp_ConnectionString.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// Bounds the window may be dragged within, fixed in the constructor.
		/// </summary>
		private System.Drawing.Rectangle RectangleLimit;
		/// <summary>
		/// Recomputed on each non-client click and applied as the cursor clip when the move loop
		/// starts.
		/// </summary>
		private System.Drawing.Rectangle ClipRectangle;

		//overridden WndProc to add functionality to restrict the mouse but not the keyboard
		protected override void WndProc(ref Message m)
		{
			RECT pos;
			switch(m.Msg) 
			{
				// Keeps the click offset inside the window. Example: limit (0,0,1000,800), window
				// at (100,50) sized 300x200, click at (150,60) gives clip (50,10,700,600), so the
				// window's left edge stays between 0 and 700.
				case WM_NCLBUTTONDOWN:
					//move the cliprectangle to where the user clicked non-client area
					ClipRectangle = new System.Drawing.Rectangle(RectangleLimit.X + (Cursor.Position.X - Location.X), RectangleLimit.Y + (Cursor.Position.Y - Location.Y), RectangleLimit.Width - Width, RectangleLimit.Height - Height);
					break;
                    
				case WM_ENTERSIZEMOVE:
					//restrict the mouse cursor to ClipRectangle
					Cursor.Clip = this.ClipRectangle;
					break;
                    
				// lParam points to the proposed window RECT; writing it back changes where the
				// system places the window. Each check shifts both edges so the size stays the
				// same, e.g. Left -20 with width 300 becomes Left 0, Right 300.
				case WM_MOVING:
					//restrict the actual windows position
					pos = (RECT) Marshal.PtrToStructure(m.LParam, typeof(RECT));
					if (pos.Left < RectangleLimit.Left) 
					{
						pos.Right = RectangleLimit.Left + Width;
						pos.Left = RectangleLimit.Left;
						Marshal.StructureToPtr(pos, m.LParam, true);
					}
					if (pos.Top < RectangleLimit.Top) 
					{
						pos.Bottom = RectangleLimit.Top + Height;
						pos.Top = RectangleLimit.Top;
						Marshal.StructureToPtr(pos, m.LParam, true);
					}
					if (pos.Right > RectangleLimit.Right) 
					{
						pos.Left = RectangleLimit.Right - Width;
						pos.Right = RectangleLimit.Right;
						Marshal.StructureToPtr(pos, m.LParam, true);
					}
					if (pos.Bottom > RectangleLimit.Bottom) 
					{
						pos.Top = RectangleLimit.Bottom - Height;
						pos.Bottom = RectangleLimit.Bottom;
						Marshal.StructureToPtr(pos, m.LParam, true);
					}
					break;
			}
			// Always called, so default processing continues with the adjusted RECT.
			base.WndProc (ref m);
		}

		/// <summary>
		/// Fields are in Win32 order so Marshal.PtrToStructure can map the native rectangle; the
		/// conversions use right and bottom edges, not width and height.
		/// </summary>
		public struct RECT
		{
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;

			public RECT(int _Left, int _Top, int _Right, int _Bottom)
			{
				Left = _Left;
				Top = _Top;
				Right = _Right;
				Bottom = _Bottom;
			}

			public System.Drawing.Rectangle ToRectangle()
			{
				return Rectangle.FromLTRB(Left, Top, Right, Bottom);
			}

			public static RECT FromRectangle(System.Drawing.Rectangle rectangle)
			{
				return new RECT(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
			}

			public static implicit operator System.Drawing.Rectangle(RECT rect)
			{
				return rect.ToRectangle();
			}

			public static implicit operator RECT(System.Drawing.Rectangle rect)
			{
				return FromRectangle(rect);
			}
		}

		private delegate void dSetValue(string value);

		/// <summary>
		/// Close, version and update buttons follow the open state, and Open does the opposite, so
		/// only one of Open or Close is usable at a time.
		/// </summary>
		private void updateDeviceOpenUI(Boolean value)
		{
			if (InvokeRequired)
			{
				Invoke(new dUpdateBoolean(updateDeviceOpenUI), new object[] { value });
			}
			else
			{
				btnClose.Enabled = value;
				btnGetFWVersion.Enabled = value;
				btnUpdate.Enabled = value;
				btnOpen.Enabled = !value;

				if (value)
					setDevStatus(DISPLAY_VALUE[0]);
				else
					setDevStatus(DISPLAY_VALUE[1]);
			}

		}
		private delegate void dUpdateBoolean(Boolean value);

		/// <summary>
		/// While an upload runs, Close and Get Version are disabled; the Update button is left as
		/// it is.
		/// </summary>
		public void updateDeviceFWUploadUI(Boolean value)
		{
			if (InvokeRequired)
			{
				Invoke(new dUpdateBoolean(updateDeviceFWUploadUI), new object[] { value });
			}
			else
			{
				btnClose.Enabled = !value;
				btnGetFWVersion.Enabled = !value;
			}
		}

		/// <summary>
		/// Returns "" when the dialog is cancelled, and callers treat "" as no file chosen. Any
		/// failure is rethrown with its message appended.
		/// </summary>
		public String GetIe2FileName()
		{
			String FileName = "";

			try
			{
				OpenFileDialog openFileDialog1 = new OpenFileDialog();
				openFileDialog1.Filter = "ie2 files (*.ie2*)|*.ie2*|All files (*.*)|*.*";
				openFileDialog1.InitialDirectory = "C:\\IpadSim";
				openFileDialog1.Title = "Select ie2 file";

				if (openFileDialog1.ShowDialog() == DialogResult.OK)
				{
					FileName = openFileDialog1.FileName;
				}

			}
			catch (System.Exception e)
			{
				throw new System.Exception("Error while selecting file name" + "\n" + e.Message);
			}
			return FileName;
		}

		/// <summary>
		/// Order matters: device-open check, busy check, file choice (the dialog appears only if
		/// the box is empty), reset type, timer start, then the update call.
		/// </summary>
		private void btnUpdate_Click(object sender, System.EventArgs e)
		{
            if(mIPADUtil == null)
			{
				MessageBox.Show("Device Not Open", "Device Not Open", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}

			if (mIPADUtil.isBusyUpdateFW())
			{
				MessageBox.Show ("Sending Firmware to IPAD", "Updating Firmware", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}


			try
			{
				if (txtFWFile.Text.Equals(""))
					txtFWFile.Text = GetIe2FileName();

				if (txtFWFile.Text.Equals(""))
					return;

			}
			catch (System.Exception ex)
			{
				MessageBox.Show("No file selected" + ex.Message.ToString(), "Warning! ", MessageBoxButtons.OK,
					MessageBoxIcon.Exclamation);
				return;
			}			

			if (mIPADUtil != null)
			{
				// Falls back to no reset when neither radio button is checked.
				IPADUtility.FWResetType ResetType = IPADUtility.FWResetType.FWUpdateNoReset;
				
				if (rbutUpdateNoRst.Checked)
					ResetType = IPADUtility.FWResetType.FWUpdateNoReset;
				else if (rbutUpdateRst.Checked)
					ResetType = IPADUtility.FWResetType.FWUpdateReset;

                updateTimeValue(); // added 09242013 for capturing firmware update time
				// The reset enum is passed to the device helper as a byte.
				mIPADUtil.UpdateIPAD((byte)ResetType, txtFWFile.Text);
            }
		}

		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			txtFWFile.Text = GetIe2FileName();
		}

		/// <summary>
		/// Both labels start at the current time. Removing the handler before adding it keeps
		/// repeated calls from attaching it more than once.
		/// </summary>
		private void updateTimeValue()
		{
			lblTimeStartValue.Text = DateTime.Now.ToString("h:mm:ss tt");
			lblTimeEndValue.Text = DateTime.Now.ToString("h:mm:ss tt");
			
			timer.Elapsed -= new System.Timers.ElapsedEventHandler(this.timer_Tick);
			timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timer_Tick);
			timer.Interval = 1000;
			timer.Enabled = true;
			timer.Start();
		}

		/// <summary>
		/// Stops at the first tick where the helper is gone or not busy, so the end label keeps the
		/// last time seen while busy.
		/// </summary>
		private void timer_Tick(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (mIPADUtil == null)
			{
				timer.Stop();
				return;
			}

			if (mIPADUtil.isBusyUpdateFW())
			{
				setEndTime(DateTime.Now.ToString("h:mm:ss tt"));
			}
			else
			{
				timer.Stop();
				return;
			}
		}
		

		/// <summary>
		/// Also restarts the timer; unless an update is busy, the first tick stops it.
		/// </summary>
		private void btnGetFWVersion_Click(object sender, System.EventArgs e)
		{
			if (mIPADUtil != null)
			{
				updateTimeValue(); //uncommented on 09-25-2013 for testing purpose

				txtFWVersion.Text =	mIPADUtil.getFirmwareVersion();
			}
		}

		/// <summary>
		/// The helper is created once and reused until closeDevice drops it. USB passes an empty
		/// string, TCP/IP passes "address:port", e.g. "host:26".
		/// </summary>
		private void openDevice()
		{
			if (mIPADUtil == null)
				mIPADUtil = new IPADUtility(this);

			string deviceStr = "";

			if(rb_usb.Checked)
			{
				deviceStr = "";
				mIPADUtil.setDeviceConnection(IPADUtility.CONNECTION_TYPE.USB);
			}
			else if(rb_tcpip.Checked)
			{
				deviceStr = txtTcpIpAddr.Text + ":" + mskTcpPort.Text;

				mIPADUtil.setDeviceConnection(IPADUtility.CONNECTION_TYPE.ETHERNET);
				
			}
			
			// A return of 0 from Open counts as success; any other value resets the UI and shows
			// the string that was tried.
			if (mIPADUtil != null)
				if (mIPADUtil.Open(deviceStr) == 0)
					updateDeviceOpenUI(true);
				else
				{
					updateDeviceOpenUI(false);
					MessageBox.Show(deviceStr, "No Valid Device", MessageBoxButtons.OK);
				}

		}

		private void btnOpen_Click(object sender, System.EventArgs e)
		{
			openDevice();
		}

		/// <summary>
		/// Clears the shown version before closing.
		/// </summary>
		private void btnClose_Click(object sender, System.EventArgs e)
		{
			txtFWVersion.Text = "";
			closeDevice();
		}

		/// <summary>
		/// Starts the timer on load; with no helper yet, the first tick stops it.
		/// </summary>
		private void Utility_Load(object sender, System.EventArgs e)
		{
			updateTimeValue();
		}

		/* FW update thread invoked this... */
		private delegate void dUpdateInt(int value);

		/// <summary>
		/// Resets the bar to 0 with the given maximum before progress steps arrive.
		/// </summary>
		public void initProgress(int max)
		{
			if (InvokeRequired)
			{
				Invoke(new dUpdateInt(initProgress), new object[] { max });
			}
			else
			{
				prgbarUpdateFW.Style = ProgressBarStyle.Continuous;
				prgbarUpdateFW.Maximum = max;
				prgbarUpdateFW.Value = 0;
				prgbarUpdateFW.Enabled = true;
			}
		}

		private delegate int dUpdateFWProgress(int value);

		/// <summary>
		/// Returns the steps still left; with Maximum 100 and Value 40 after the increment, it
		/// returns 60. Steps are added only while the bar is below its maximum.
		/// </summary>
		public int updateFWProgress(int value)
		{
			if (InvokeRequired)
			{
				Invoke(new dUpdateFWProgress(updateFWProgress), new object[] { value });
			}
			else
			{
				if (prgbarUpdateFW.Value < prgbarUpdateFW.Maximum)
				{
					prgbarUpdateFW.Increment(value);
				}
			}

			return prgbarUpdateFW.Maximum - prgbarUpdateFW.Value;
		}

		/* IPAD Utility invoke this */
		private delegate void dsetDevStatus(string value);

		public void setDevStatus(string value)
		{
			if (InvokeRequired)
			{
				Invoke(new dsetDevStatus(setDevStatus), new object[] { value });
			}
			else
			{
				txtDevStatus.Text = value;
			}

		}

		public void setEndTime(string value)
		{
			if (InvokeRequired)
			{
				Invoke(new dSetValue(setEndTime), new object[] { value });
			}
			else
			{
				lblTimeEndValue.Text = value;
			}

		}

		/// <summary>
		/// Errors from Close are ignored. The finally block always drops the helper and resets the
		/// UI, so the next Open builds a new instance.
		/// </summary>
		public void closeDevice()
		{
			try 
			{
				if (mIPADUtil != null)
					mIPADUtil.Close();
				
			} 
			catch
			{
			}
			finally 
			{
				this.mIPADUtil = null;
				updateDeviceOpenUI(false);
			}
		}

		public void onFirmwareUpdateCompleted(string value) 
		{
			if (InvokeRequired)
			{
				Invoke(new dSetValue(onFirmwareUpdateCompleted), new object[] { value });
			}
			else
			{

				// The same text is used as both message and caption.
				MessageBox.Show(value, value, MessageBoxButtons.OK);
			}
		}
	}
}
