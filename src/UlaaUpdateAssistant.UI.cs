/*
 * Handles the tray menu actions and process exit, and holds the designer-generated layout of the
 * installer window with its control fields.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace UlaaUpdateAssistant;

public partial class UlaaUpdateAssistant : Form
{
	/// <summary>
	/// Only gates later passes of the update loop, which ignores it on fresh or MSI-driven
	/// installs; a cycle already running is not stopped.
	/// </summary>
	private static void ToggleAutoUpdate(object? sender, EventArgs e)
	{
		autoUpdateEnabled = !autoUpdateEnabled;
		if (autoUpdateCheckBox != null)
		{
			autoUpdateCheckBox.Checked = autoUpdateEnabled;
		}
		if (autoUpdateEnabled)
		{
			Program.Log("Autoupdate enabled");
		}
		else
		{
			Program.Log("AutoUpdate Disabled");
		}
	}

	private static void QuitApplication(object? sender, EventArgs e)
	{
		SafeExit();
	}

	private static void CleanupResources()
	{
		try
		{
			if (trayIcon != null)
			{
				trayIcon.Visible = false;
				trayIcon.Dispose();
				trayIcon = null;
			}
		}
		catch (Exception ex)
		{
			Program.Log("Error during cleanup: " + ex.Message);
		}
	}

	/// <summary>
	/// Environment.Exit ends the process, so nothing after a SafeExit call runs; the tray icon is
	/// hidden first so it does not linger in the notification area.
	/// </summary>
	private static void SafeExit(int exitCode = 0)
	{
		CleanupResources();
		Environment.Exit(exitCode);
	}

	protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
	{
		ComponentResourceManager resources = new(typeof(UlaaUpdateAssistant));
		InstallBtn = new Button();
		Title = new Label();
		systemPanel = new Panel();
		infoImg = new PictureBox();
		info = new Label();
		systemChecked = new PictureBox();
		systemImage = new PictureBox();
		System = new Label();
		userPanel = new Panel();
		userChecked = new PictureBox();
		userImage = new PictureBox();
		User = new Label();
		formOverlay = new Panel();
		errorPanel = new Panel();
		closeBtn = new Button();
		errorMsgPanel = new Panel();
		errorMsg = new Label();
		warningIcon = new Panel();
		cancelBtn = new Button();
		doneBtn = new Button();
		statusDesc = new Label();
		statusTitle = new Label();
		progressBar = new ProgressBar();
		greetText = new Label();
		ulaaIcon = new Panel();
		systemPanel.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)infoImg).BeginInit();
		((System.ComponentModel.ISupportInitialize)systemChecked).BeginInit();
		((System.ComponentModel.ISupportInitialize)systemImage).BeginInit();
		userPanel.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)userChecked).BeginInit();
		((System.ComponentModel.ISupportInitialize)userImage).BeginInit();
		formOverlay.SuspendLayout();
		errorPanel.SuspendLayout();
		errorMsgPanel.SuspendLayout();
		SuspendLayout();
		// 
		// InstallBtn
		// 
		InstallBtn.BackColor = Color.Gray;
		InstallBtn.BackgroundImageLayout = ImageLayout.Center;
		InstallBtn.Cursor = Cursors.Hand;
		InstallBtn.Enabled = false;
		InstallBtn.Font = new Font("Segoe UI Semibold", 10.2F, FontStyle.Bold, GraphicsUnit.Point, 0);
		InstallBtn.ForeColor = Color.White;
		InstallBtn.Location = new Point(545, 278);
		InstallBtn.Margin = new Padding(0);
		InstallBtn.Name = "InstallBtn";
		InstallBtn.Padding = new Padding(0, 5, 0, 5);
		InstallBtn.Size = new Size(114, 49);
		InstallBtn.TabIndex = 0;
		InstallBtn.Text = "Install";
		InstallBtn.UseVisualStyleBackColor = false;
		InstallBtn.Click += InstallBtnClick;
		InstallBtn.MouseEnter += InstallBtnMouseEnter;
		InstallBtn.MouseLeave += InstallBtnMouseLeave;
		// 
		// Title
		// 
		Title.AutoSize = true;
		Title.Font = new Font("Segoe UI", 13.8F, FontStyle.Bold, GraphicsUnit.Point, 0);
		Title.Location = new Point(25, 19);
		Title.Name = "Title";
		Title.Size = new Size(281, 31);
		Title.TabIndex = 10;
		Title.Text = "Choose Installation Level";
		// 
		// systemPanel
		// 
		systemPanel.BackColor = Color.White;
		systemPanel.BorderStyle = BorderStyle.FixedSingle;
		systemPanel.Controls.Add(infoImg);
		systemPanel.Controls.Add(info);
		systemPanel.Controls.Add(systemChecked);
		systemPanel.Controls.Add(systemImage);
		systemPanel.Controls.Add(System);
		systemPanel.Cursor = Cursors.Hand;
		systemPanel.Location = new Point(25, 67);
		systemPanel.Name = "systemPanel";
		systemPanel.Size = new Size(634, 86);
		systemPanel.TabIndex = 1;
		systemPanel.Click += SystemPanelClick;
		systemPanel.MouseEnter += SystemPanelEnter;
		systemPanel.MouseLeave += SystemPanelLeave;
		// 
		// infoImg
		// 
		infoImg.Image = Properties.Resources.info;
		infoImg.Location = new Point(71, 52);
		infoImg.Name = "infoImg";
		infoImg.Size = new Size(21, 13);
		infoImg.SizeMode = PictureBoxSizeMode.Zoom;
		infoImg.TabIndex = 13;
		infoImg.TabStop = false;
		// 
		// info
		// 
		info.AutoSize = true;
		info.Font = new Font("Segoe UI", 7.8F, FontStyle.Regular, GraphicsUnit.Point, 0);
		info.ForeColor = SystemColors.HotTrack;
		info.Location = new Point(91, 49);
		info.Name = "info";
		info.Size = new Size(141, 17);
		info.TabIndex = 12;
		info.Text = "Requires admin access";
		// 
		// systemChecked
		// 
		systemChecked.Image = Properties.Resources.checkIcon;
		systemChecked.Location = new Point(552, 11);
		systemChecked.Name = "systemChecked";
		systemChecked.Size = new Size(73, 58);
		systemChecked.SizeMode = PictureBoxSizeMode.Zoom;
		systemChecked.TabIndex = 11;
		systemChecked.TabStop = false;
		systemChecked.Visible = false;
		systemChecked.MouseEnter += SystemPanelEnter;
		systemChecked.MouseLeave += SystemPanelLeave;
		// 
		// systemImage
		// 
		systemImage.BackgroundImage = Properties.Resources.system;
		systemImage.Image = Properties.Resources.system;
		systemImage.Location = new Point(19, 14);
		systemImage.Name = "systemImage";
		systemImage.Size = new Size(40, 48);
		systemImage.SizeMode = PictureBoxSizeMode.Zoom;
		systemImage.TabIndex = 11;
		systemImage.TabStop = false;
		systemImage.MouseEnter += SystemPanelEnter;
		systemImage.MouseLeave += SystemPanelLeave;
		// 
		// System
		// 
		System.AutoSize = true;
		System.Font = new Font("Segoe UI Semibold", 13.2F, FontStyle.Bold, GraphicsUnit.Point, 0);
		System.Location = new Point(67, 14);
		System.Margin = new Padding(0);
		System.Name = "System";
		System.Size = new Size(449, 31);
		System.TabIndex = 8;
		System.Text = "Install Ulaa for all the users on this device.";
		System.Click += SystemPanelClick;
		System.MouseEnter += SystemPanelEnter;
		System.MouseLeave += SystemPanelLeave;
		// 
		// userPanel
		// 
		userPanel.BorderStyle = BorderStyle.FixedSingle;
		userPanel.Controls.Add(userChecked);
		userPanel.Controls.Add(userImage);
		userPanel.Controls.Add(User);
		userPanel.Cursor = Cursors.Hand;
		userPanel.Location = new Point(25, 172);
		userPanel.Name = "userPanel";
		userPanel.Size = new Size(634, 86);
		userPanel.TabIndex = 10;
		userPanel.Click += UserPanelClick;
		userPanel.MouseEnter += UserPanelEnter;
		userPanel.MouseLeave += UserPanelLeave;
		// 
		// userChecked
		// 
		userChecked.Image = Properties.Resources.checkIcon;
		userChecked.Location = new Point(552, 12);
		userChecked.Name = "userChecked";
		userChecked.Size = new Size(73, 58);
		userChecked.SizeMode = PictureBoxSizeMode.Zoom;
		userChecked.TabIndex = 12;
		userChecked.TabStop = false;
		userChecked.Visible = false;
		userChecked.MouseEnter += UserPanelEnter;
		userChecked.MouseLeave += UserPanelLeave;
		// 
		// userImage
		// 
		userImage.Image = Properties.Resources.user;
		userImage.Location = new Point(11, 21);
		userImage.Name = "userImage";
		userImage.Size = new Size(55, 35);
		userImage.SizeMode = PictureBoxSizeMode.Zoom;
		userImage.TabIndex = 11;
		userImage.TabStop = false;
		userImage.MouseEnter += UserPanelEnter;
		userImage.MouseLeave += UserPanelLeave;
		// 
		// User
		// 
		User.AutoSize = true;
		User.Font = new Font("Segoe UI Semibold", 13.2F, FontStyle.Bold, GraphicsUnit.Point, 0);
		User.Location = new Point(68, 23);
		User.Margin = new Padding(0);
		User.Name = "User";
		User.Size = new Size(391, 31);
		User.TabIndex = 8;
		User.Text = "Install Ulaa for the current user only.";
		User.Click += UserPanelClick;
		User.MouseEnter += UserPanelEnter;
		User.MouseLeave += UserPanelLeave;
		// 
		// formOverlay
		// 
		formOverlay.Controls.Add(errorPanel);
		formOverlay.Controls.Add(cancelBtn);
		formOverlay.Controls.Add(doneBtn);
		formOverlay.Controls.Add(statusDesc);
		formOverlay.Controls.Add(statusTitle);
		formOverlay.Controls.Add(progressBar);
		formOverlay.Controls.Add(greetText);
		formOverlay.Controls.Add(ulaaIcon);
		formOverlay.Location = new Point(0, 0);
		formOverlay.Name = "formOverlay";
		formOverlay.Size = new Size(686, 354);
		formOverlay.TabIndex = 11;
		formOverlay.Visible = false;
		// 
		// errorPanel
		// 
		errorPanel.Controls.Add(closeBtn);
		errorPanel.Controls.Add(errorMsgPanel);
		errorPanel.Location = new Point(0, 159);
		errorPanel.Name = "errorPanel";
		errorPanel.Padding = new Padding(0, 2, 0, 2);
		errorPanel.Size = new Size(686, 195);
		errorPanel.TabIndex = 8;
		errorPanel.Visible = false;
		// 
		// closeBtn
		// 
		closeBtn.BackColor = Color.DarkGray;
		closeBtn.Cursor = Cursors.Hand;
		closeBtn.Font = new Font("Segoe UI Semibold", 10.8F, FontStyle.Bold, GraphicsUnit.Point, 0);
		closeBtn.ForeColor = Color.Black;
		closeBtn.Location = new Point(545, 105);
		closeBtn.Name = "closeBtn";
		closeBtn.Padding = new Padding(0, 5, 0, 5);
		closeBtn.Size = new Size(112, 53);
		closeBtn.TabIndex = 1;
		closeBtn.Text = "Close";
		closeBtn.UseVisualStyleBackColor = false;
		closeBtn.Visible = false;
		closeBtn.Click += CancelBtnClick;
		// 
		// errorMsgPanel
		// 
		errorMsgPanel.BackColor = Color.MistyRose;
		errorMsgPanel.BorderStyle = BorderStyle.FixedSingle;
		errorMsgPanel.Controls.Add(errorMsg);
		errorMsgPanel.Controls.Add(warningIcon);
		errorMsgPanel.Location = new Point(29, 20);
		errorMsgPanel.Name = "errorMsgPanel";
		errorMsgPanel.Size = new Size(627, 64);
		errorMsgPanel.TabIndex = 0;
		errorMsgPanel.Visible = false;
		// 
		// errorMsg
		// 
		errorMsg.AutoSize = true;
		errorMsg.BackColor = Color.MistyRose;
		errorMsg.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
		errorMsg.ForeColor = Color.Red;
		errorMsg.Location = new Point(81, 22);
		errorMsg.Name = "errorMsg";
		errorMsg.Size = new Size(532, 20);
		errorMsg.TabIndex = 1;
		errorMsg.Text = "Installation failed! Please contact Ulaa support - https://help.example/support.";
		errorMsg.Visible = false;
		// 
		// warningIcon
		// 
		warningIcon.BackColor = Color.MistyRose;
		warningIcon.BackgroundImage = Properties.Resources.warning;
		warningIcon.BackgroundImageLayout = ImageLayout.Zoom;
		warningIcon.Location = new Point(27, 12);
		warningIcon.Name = "warningIcon";
		warningIcon.Size = new Size(40, 39);
		warningIcon.TabIndex = 0;
		warningIcon.Visible = false;
		// 
		// cancelBtn
		// 
		cancelBtn.BackColor = SystemColors.ActiveBorder;
		cancelBtn.Cursor = Cursors.Hand;
		cancelBtn.Font = new Font("Segoe UI Semibold", 10.2F, FontStyle.Bold, GraphicsUnit.Point, 0);
		cancelBtn.Location = new Point(547, 263);
		cancelBtn.Name = "cancelBtn";
		cancelBtn.Padding = new Padding(0, 5, 0, 5);
		cancelBtn.Size = new Size(104, 48);
		cancelBtn.TabIndex = 7;
		cancelBtn.Text = "Cancel";
		cancelBtn.UseVisualStyleBackColor = false;
		cancelBtn.Visible = false;
		cancelBtn.Click += CancelBtnClick;
		// 
		// doneBtn
		// 
		doneBtn.BackColor = Color.RoyalBlue;
		doneBtn.Cursor = Cursors.Hand;
		doneBtn.Font = new Font("Segoe UI Semibold", 10.2F, FontStyle.Bold, GraphicsUnit.Point, 0);
		doneBtn.ForeColor = Color.White;
		doneBtn.Location = new Point(545, 262);
		doneBtn.Name = "doneBtn";
		doneBtn.Padding = new Padding(0, 5, 0, 5);
		doneBtn.Size = new Size(108, 51);
		doneBtn.TabIndex = 6;
		doneBtn.Text = "Done";
		doneBtn.UseVisualStyleBackColor = false;
		doneBtn.Visible = false;
		doneBtn.Click += DoneBtnClick;
		doneBtn.MouseEnter += InstallBtnMouseEnter;
		doneBtn.MouseLeave += InstallBtnMouseLeave;
		// 
		// statusDesc
		// 
		statusDesc.AutoSize = true;
		statusDesc.Location = new Point(425, 194);
		statusDesc.Name = "statusDesc";
		statusDesc.Size = new Size(232, 20);
		statusDesc.TabIndex = 4;
		statusDesc.Text = "This will only take a few seconds...";
		statusDesc.Visible = false;
		// 
		// statusTitle
		// 
		statusTitle.AutoSize = true;
		statusTitle.Font = new Font("Segoe UI Semibold", 10.2F, FontStyle.Bold, GraphicsUnit.Point, 0);
		statusTitle.Location = new Point(29, 191);
		statusTitle.Name = "statusTitle";
		statusTitle.Size = new Size(103, 23);
		statusTitle.TabIndex = 3;
		statusTitle.Text = "Setting Up...";
		statusTitle.Visible = false;
		// 
		// progressBar
		// 
		progressBar.Location = new Point(31, 224);
		progressBar.MarqueeAnimationSpeed = 15;
		progressBar.Name = "progressBar";
		progressBar.Size = new Size(622, 10);
		progressBar.Style = ProgressBarStyle.Marquee;
		progressBar.TabIndex = 2;
		progressBar.Value = 25;
		progressBar.Visible = false;
		// 
		// greetText
		// 
		greetText.AutoSize = true;
		greetText.Font = new Font("Segoe UI", 13.8F, FontStyle.Bold, GraphicsUnit.Point, 0);
		greetText.Location = new Point(185, 117);
		greetText.Name = "greetText";
		greetText.Size = new Size(322, 31);
		greetText.TabIndex = 1;
		greetText.Text = "Thank you for choosing Ulaa";
		greetText.Visible = false;
		// 
		// ulaaIcon
		// 
		ulaaIcon.BackgroundImage = Properties.Resources.logo;
		ulaaIcon.BackgroundImageLayout = ImageLayout.Zoom;
		ulaaIcon.Location = new Point(303, 22);
		ulaaIcon.Name = "ulaaIcon";
		ulaaIcon.Size = new Size(87, 82);
		ulaaIcon.TabIndex = 0;
		ulaaIcon.Visible = false;

		AutoScaleDimensions = new SizeF(8F, 20F);
		AutoScaleMode = AutoScaleMode.Font;
		BackColor = Color.White;
		ClientSize = new Size(686, 354);
		Controls.Add(formOverlay);
		Controls.Add(userPanel);
		Controls.Add(systemPanel);
		Controls.Add(Title);
		Controls.Add(InstallBtn);
		ForeColor = Color.Black;
		FormBorderStyle = FormBorderStyle.FixedSingle;
		Icon = ((Icon)resources.GetObject("$this.Icon")!);
		Name = "UlaaUpdateAssistant";
		Text = "Ulaa Installer";
		systemPanel.ResumeLayout(false);
		systemPanel.PerformLayout();
		((System.ComponentModel.ISupportInitialize)infoImg).EndInit();
		((System.ComponentModel.ISupportInitialize)systemChecked).EndInit();
		((System.ComponentModel.ISupportInitialize)systemImage).EndInit();
		userPanel.ResumeLayout(false);
		userPanel.PerformLayout();
		((System.ComponentModel.ISupportInitialize)userChecked).EndInit();
		((System.ComponentModel.ISupportInitialize)userImage).EndInit();
		formOverlay.ResumeLayout(false);
		formOverlay.PerformLayout();
		errorPanel.ResumeLayout(false);
		errorMsgPanel.ResumeLayout(false);
		errorMsgPanel.PerformLayout();
		ResumeLayout(false);
		PerformLayout();
	}

	private System.ComponentModel.IContainer components;
	private Button InstallBtn;
	private Label Title;
	private Panel systemPanel;
	private Label System;
	private Panel userPanel;
	private Label User;
	private PictureBox systemImage;
	private PictureBox userImage;
	private PictureBox systemChecked;
	private PictureBox userChecked;
	private Panel formOverlay;
	private Panel ulaaIcon;
	private ProgressBar progressBar;
	private Label greetText;
	private Label statusDesc;
	private Button doneBtn;
	private Panel errorPanel;
	private Button closeBtn;
	private Panel errorMsgPanel;
	private Label errorMsg;
	private Panel warningIcon;
	private Button cancelBtn;
	private Label info;
	private PictureBox infoImg;
	/// <summary>
	/// Static so static install code can update it; it stays null until a window's
	/// InitializeComponent runs.
	/// </summary>
	private static Label statusTitle;
}
