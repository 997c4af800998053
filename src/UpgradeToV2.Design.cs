/*
 * Builds the window as three stacked layers: a prompt with the logo, install-scope text, Yes and
 * No buttons and an admin note with a support link; an upgrading overlay that covers the whole
 * client area; and an error overlay placed lower down. Both overlays start hidden until code in
 * the other partial shows them. Because the error overlay is added to the form first, it sits in
 * front of the upgrading overlay.
 */
namespace UlaaUpdateAssistant;

partial class UpgradeToV2
{
    /// <summary>
    ///  Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    ///  Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        // InitializeComponent never assigns components, so it stays null and this check keeps
        // disposal from failing.
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    ///  Required method for Designer support - do not modify
    ///  the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpgradeToV2));
            ulaaLogo = new PictureBox();
            upgradeDesc1 = new Label();
            upgradeDesc2 = new Label();
            upgradeDesc3 = new Label();
            upgradeYes = new Button();
            upgradeNo = new Button();
            upgradeSupportPanel = new Panel();
            ulaaSupportLink = new LinkLabel();
            upgradingOverlay = new Panel();
            upgradingDoneBtn = new Button();
            upgradingCancelBtn = new Button();
            upgradingProgressBar = new ProgressBar();
            upgradingDesc2 = new Label();
            upgradingDesc1 = new Label();
            upgradingTitle = new Label();
            upgradingUlaaLogo = new PictureBox();
            upgradingErrorOverlay = new Panel();
            errorCloseBtn = new Button();
            errorMsgPanel = new Panel();
            errorUlaaSupportLink = new LinkLabel();
            errorMsg = new Label();
            warningImg = new PictureBox();
            ((System.ComponentModel.ISupportInitialize)ulaaLogo).BeginInit();
            upgradeSupportPanel.SuspendLayout();
            upgradingOverlay.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)upgradingUlaaLogo).BeginInit();
            upgradingErrorOverlay.SuspendLayout();
            errorMsgPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)warningImg).BeginInit();
            SuspendLayout();
            // 
            // ulaaLogo
            // 
            ulaaLogo.Image = Properties.Resources.logo;
            ulaaLogo.Location = new Point(240, 14);
            ulaaLogo.Name = "ulaaLogo";
            ulaaLogo.Size = new Size(69, 60);
            ulaaLogo.SizeMode = PictureBoxSizeMode.Zoom;
            ulaaLogo.TabIndex = 0;
            ulaaLogo.TabStop = false;
            // 
            // upgradeDesc1
            // 
            upgradeDesc1.AutoSize = true;
            upgradeDesc1.Font = new Font("Segoe UI Semibold", 10.2F, FontStyle.Bold, GraphicsUnit.Point, 0);
            upgradeDesc1.Location = new Point(135, 84);
            upgradeDesc1.Name = "upgradeDesc1";
            upgradeDesc1.Size = new Size(286, 23);
            upgradeDesc1.TabIndex = 1;
            upgradeDesc1.Text = "Ulaa is already installed for all users.";
            // 
            // upgradeDesc2
            // 
            upgradeDesc2.AutoSize = true;
            upgradeDesc2.Font = new Font("Segoe UI", 7.8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            upgradeDesc2.Location = new Point(10, 4);
            upgradeDesc2.Name = "upgradeDesc2";
            upgradeDesc2.Size = new Size(485, 34);
            upgradeDesc2.TabIndex = 6;
            upgradeDesc2.Text = "Admin access is required to upgrade to Ulaa Updater V2. If you don't have admin\r\nrights, contact your system administrator or ";
            // 
            // upgradeDesc3
            // 
            upgradeDesc3.AutoSize = true;
            upgradeDesc3.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            upgradeDesc3.Location = new Point(180, 160);
            upgradeDesc3.Name = "upgradeDesc3";
            upgradeDesc3.Size = new Size(211, 20);
            upgradeDesc3.TabIndex = 3;
            upgradeDesc3.Text = "Upgrade to Ulaa Updater V2?";
            // 
            // upgradeYes
            // 
            upgradeYes.BackColor = Color.RoyalBlue;
            upgradeYes.Font = new Font("Segoe UI", 10.8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            upgradeYes.ForeColor = Color.White;
            upgradeYes.Location = new Point(179, 199);
            upgradeYes.Name = "upgradeYes";
            upgradeYes.Size = new Size(91, 46);
            upgradeYes.TabIndex = 4;
            upgradeYes.Text = "Yes";
            upgradeYes.UseVisualStyleBackColor = false;
            upgradeYes.Click += UpgradeYes_Click;
            // 
            // upgradeNo
            // 
            upgradeNo.BackColor = SystemColors.ActiveBorder;
            upgradeNo.Font = new Font("Segoe UI", 10.8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            upgradeNo.Location = new Point(297, 199);
            upgradeNo.Name = "upgradeNo";
            upgradeNo.Size = new Size(92, 46);
            upgradeNo.TabIndex = 5;
            upgradeNo.Text = "No";
            upgradeNo.UseVisualStyleBackColor = false;
            upgradeNo.Click += UpgradeNo_Click;
            // 
            // upgradeSupportPanel
            // 
            upgradeSupportPanel.Controls.Add(ulaaSupportLink);
            upgradeSupportPanel.Controls.Add(upgradeDesc2);
            upgradeSupportPanel.Location = new Point(35, 115);
            upgradeSupportPanel.Name = "upgradeSupportPanel";
            upgradeSupportPanel.Size = new Size(505, 42);
            upgradeSupportPanel.TabIndex = 2;
            // 
            // ulaaSupportLink
            // 
            ulaaSupportLink.AutoSize = true;
            ulaaSupportLink.Font = new Font("Segoe UI", 7.8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            ulaaSupportLink.LinkArea = new LinkArea(0, 13);
            ulaaSupportLink.LinkBehavior = LinkBehavior.HoverUnderline;
            ulaaSupportLink.Location = new Point(269, 22);
            ulaaSupportLink.Name = "ulaaSupportLink";
            ulaaSupportLink.Size = new Size(88, 17);
            ulaaSupportLink.TabIndex = 7;
            ulaaSupportLink.TabStop = true;
            ulaaSupportLink.Text = "Ulaa Support.";
            ulaaSupportLink.LinkClicked += ErrorUlaaSupportLink_LinkClicked;
            // 
            // upgradingOverlay
            // 
            upgradingOverlay.Controls.Add(upgradingDoneBtn);
            upgradingOverlay.Controls.Add(upgradingCancelBtn);
            upgradingOverlay.Controls.Add(upgradingProgressBar);
            upgradingOverlay.Controls.Add(upgradingDesc2);
            upgradingOverlay.Controls.Add(upgradingDesc1);
            upgradingOverlay.Controls.Add(upgradingTitle);
            upgradingOverlay.Controls.Add(upgradingUlaaLogo);
            upgradingOverlay.Location = new Point(0, 3);
            upgradingOverlay.Name = "upgradingOverlay";
            upgradingOverlay.Size = new Size(577, 272);
            upgradingOverlay.TabIndex = 6;
            upgradingOverlay.Visible = false;
            // 
            // upgradingDoneBtn
            // 
            upgradingDoneBtn.BackColor = Color.RoyalBlue;
            upgradingDoneBtn.Font = new Font("Segoe UI", 10.2F, FontStyle.Regular, GraphicsUnit.Point, 0);
            upgradingDoneBtn.ForeColor = Color.White;
            upgradingDoneBtn.Location = new Point(437, 198);
            upgradingDoneBtn.Name = "upgradingDoneBtn";
            upgradingDoneBtn.Size = new Size(103, 46);
            upgradingDoneBtn.TabIndex = 6;
            upgradingDoneBtn.Text = "Done";
            upgradingDoneBtn.UseVisualStyleBackColor = false;
            upgradingDoneBtn.Visible = false;
            upgradingDoneBtn.Click += UpgradingDoneBtn_Click;
            // 
            // upgradingCancelBtn
            // 
            upgradingCancelBtn.BackColor = SystemColors.ActiveBorder;
            upgradingCancelBtn.Font = new Font("Segoe UI", 10.2F, FontStyle.Regular, GraphicsUnit.Point, 0);
            upgradingCancelBtn.Location = new Point(439, 198);
            upgradingCancelBtn.Name = "upgradingCancelBtn";
            upgradingCancelBtn.Size = new Size(101, 46);
            upgradingCancelBtn.TabIndex = 5;
            upgradingCancelBtn.Text = "Cancel";
            upgradingCancelBtn.UseVisualStyleBackColor = false;
            upgradingCancelBtn.Visible = false;
            upgradingCancelBtn.Click += UpgradingCloseBtn_Click;
            // 
            // upgradingProgressBar
            // 
            upgradingProgressBar.Location = new Point(35, 167);
            upgradingProgressBar.MarqueeAnimationSpeed = 15;
            upgradingProgressBar.Name = "upgradingProgressBar";
            upgradingProgressBar.Size = new Size(505, 10);
            upgradingProgressBar.Style = ProgressBarStyle.Marquee;
            upgradingProgressBar.TabIndex = 4;
            upgradingProgressBar.Visible = false;
            // 
            // upgradingDesc2
            // 
            upgradingDesc2.AutoSize = true;
            upgradingDesc2.Font = new Font("Segoe UI", 7.8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            upgradingDesc2.Location = new Point(441, 142);
            upgradingDesc2.Name = "upgradingDesc2";
            upgradingDesc2.Size = new Size(102, 17);
            upgradingDesc2.TabIndex = 3;
            upgradingDesc2.Text = "Just a moment...";
            upgradingDesc2.Visible = false;
            // 
            // upgradingDesc1
            // 
            upgradingDesc1.AutoSize = true;
            upgradingDesc1.Location = new Point(35, 139);
            upgradingDesc1.Name = "upgradingDesc1";
            upgradingDesc1.Size = new Size(138, 20);
            upgradingDesc1.TabIndex = 2;
            upgradingDesc1.Text = "Installing upgrade...";
            upgradingDesc1.Visible = false;
            // 
            // upgradingTitle
            // 
            upgradingTitle.AutoSize = true;
            upgradingTitle.Font = new Font("Segoe UI", 10.8F, FontStyle.Bold, GraphicsUnit.Point, 0);
            upgradingTitle.Location = new Point(183, 50);
            upgradingTitle.Name = "upgradingTitle";
            upgradingTitle.Size = new Size(269, 25);
            upgradingTitle.TabIndex = 1;
            upgradingTitle.Text = "Upgrading to Ulaa Updater V2";
            upgradingTitle.Visible = false;
            // 
            // upgradingUlaaLogo
            // 
            upgradingUlaaLogo.Image = Properties.Resources.logo;
            upgradingUlaaLogo.Location = new Point(36, 29);
            upgradingUlaaLogo.Name = "upgradingUlaaLogo";
            upgradingUlaaLogo.Size = new Size(80, 71);
            upgradingUlaaLogo.SizeMode = PictureBoxSizeMode.Zoom;
            upgradingUlaaLogo.TabIndex = 0;
            upgradingUlaaLogo.TabStop = false;
            upgradingUlaaLogo.Visible = false;
            // 
            // upgradingErrorOverlay
            // 
            upgradingErrorOverlay.Controls.Add(errorCloseBtn);
            upgradingErrorOverlay.Controls.Add(errorMsgPanel);
            upgradingErrorOverlay.Location = new Point(0, 110);
            upgradingErrorOverlay.Name = "upgradingErrorOverlay";
            upgradingErrorOverlay.Size = new Size(577, 166);
            upgradingErrorOverlay.TabIndex = 7;
            upgradingErrorOverlay.Visible = false;
            // 
            // errorCloseBtn
            // 
            errorCloseBtn.BackColor = SystemColors.ActiveBorder;
            errorCloseBtn.Font = new Font("Segoe UI", 10.2F, FontStyle.Regular, GraphicsUnit.Point, 0);
            errorCloseBtn.Location = new Point(457, 90);
            errorCloseBtn.Name = "errorCloseBtn";
            errorCloseBtn.Size = new Size(97, 46);
            errorCloseBtn.TabIndex = 1;
            errorCloseBtn.Text = "Close";
            errorCloseBtn.UseVisualStyleBackColor = false;
            errorCloseBtn.Visible = false;
            errorCloseBtn.Click += ErrorCloseBtn_Click;
            // 
            // errorMsgPanel
            // 
            errorMsgPanel.BackColor = Color.MistyRose;
            errorMsgPanel.Controls.Add(errorUlaaSupportLink);
            errorMsgPanel.Controls.Add(errorMsg);
            errorMsgPanel.Controls.Add(warningImg);
            errorMsgPanel.Location = new Point(22, 27);
            errorMsgPanel.Name = "errorMsgPanel";
            errorMsgPanel.Size = new Size(532, 51);
            errorMsgPanel.TabIndex = 0;
            errorMsgPanel.Visible = false;
            // 
            // errorUlaaSupportLink
            // 
            errorUlaaSupportLink.AutoSize = true;
            errorUlaaSupportLink.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            errorUlaaSupportLink.LinkArea = new LinkArea(0, 13);
            errorUlaaSupportLink.LinkBehavior = LinkBehavior.HoverUnderline;
            errorUlaaSupportLink.Location = new Point(283, 16);
            errorUlaaSupportLink.Margin = new Padding(0);
            errorUlaaSupportLink.Name = "errorUlaaSupportLink";
            errorUlaaSupportLink.Size = new Size(104, 20);
            errorUlaaSupportLink.TabIndex = 2;
            errorUlaaSupportLink.TabStop = true;
            errorUlaaSupportLink.Text = "Ulaa Support.";
            errorUlaaSupportLink.Visible = false;
            errorUlaaSupportLink.LinkClicked += ErrorUlaaSupportLink_LinkClicked;
            // 
            // errorMsg
            // 
            errorMsg.AutoSize = true;
            errorMsg.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            errorMsg.ForeColor = Color.Red;
            errorMsg.Location = new Point(65, 15);
            errorMsg.Name = "errorMsg";
            errorMsg.Size = new Size(225, 20);
            errorMsg.TabIndex = 1;
            errorMsg.Text = "Upgrade failed! Kindly contact ";
            errorMsg.Visible = false;
            // 
            // warningImg
            // 
            warningImg.Image = Properties.Resources.warning;
            warningImg.Location = new Point(18, 7);
            warningImg.Name = "warningImg";
            warningImg.Size = new Size(34, 37);
            warningImg.SizeMode = PictureBoxSizeMode.Zoom;
            warningImg.TabIndex = 0;
            warningImg.TabStop = false;
            warningImg.Visible = false;
            // 
            // UpgradeToV2
            // 
            AutoScaleDimensions = new SizeF(8F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(577, 273);
            Controls.Add(upgradingErrorOverlay);
            Controls.Add(upgradingOverlay);
            Controls.Add(upgradeSupportPanel);
            Controls.Add(upgradeNo);
            Controls.Add(upgradeYes);
            Controls.Add(upgradeDesc3);
            Controls.Add(upgradeDesc1);
            Controls.Add(ulaaLogo);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            Name = "UpgradeToV2";
            Text = "Ulaa Installer";
            ((System.ComponentModel.ISupportInitialize)ulaaLogo).EndInit();
            upgradeSupportPanel.ResumeLayout(false);
            upgradeSupportPanel.PerformLayout();
            upgradingOverlay.ResumeLayout(false);
            upgradingOverlay.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)upgradingUlaaLogo).EndInit();
            upgradingErrorOverlay.ResumeLayout(false);
            errorMsgPanel.ResumeLayout(false);
            errorMsgPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)warningImg).EndInit();
            ResumeLayout(false);
            PerformLayout();
    }

    #endregion

    private PictureBox ulaaLogo;
    private Label upgradeDesc1;
    private Label upgradeDesc2;
    private Label upgradeDesc3;
    private Button upgradeYes;
    private Button upgradeNo;
    private Panel upgradeSupportPanel;
    private LinkLabel ulaaSupportLink;
    private Panel upgradingOverlay;
    private PictureBox upgradingUlaaLogo;
    private Label upgradingTitle;
    private Button upgradingDoneBtn;
    private Button upgradingCancelBtn;
    private ProgressBar upgradingProgressBar;
    private Label upgradingDesc2;
    private Label upgradingDesc1;
    private Panel upgradingErrorOverlay;
    private Panel errorMsgPanel;
    private PictureBox warningImg;
    private Button errorCloseBtn;
    private Label errorMsg;
    private LinkLabel errorUlaaSupportLink;
}
