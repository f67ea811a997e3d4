using System.Drawing;
using System.Windows.Forms;

namespace ParkingNvr;

public partial class NvrPlayerForm
{
    private System.ComponentModel.IContainer? components = null;
    private System.Windows.Forms.Panel leftPanel;
    private System.Windows.Forms.ListView lstSegments;
    private System.Windows.Forms.ColumnHeader colStart;
    private System.Windows.Forms.ColumnHeader colSize;
    private System.Windows.Forms.Panel topBar;
    private System.Windows.Forms.Label lblCam;
    private System.Windows.Forms.ComboBox cmbCamera;
    private System.Windows.Forms.Label lblDate;
    private System.Windows.Forms.DateTimePicker dtpDate;
    private System.Windows.Forms.Button btnRefresh;
    private System.Windows.Forms.Button btnOpenFolder;
    private System.Windows.Forms.Panel centerPanel;
    private System.Windows.Forms.Panel panelVideo;
    private System.Windows.Forms.Panel panelControls;
    private System.Windows.Forms.TrackBar trkSeek;
    private System.Windows.Forms.Panel leftBox;
    private System.Windows.Forms.Button btnPrev;
    private System.Windows.Forms.Button btnPlay;
    private System.Windows.Forms.Button btnNext;
    private System.Windows.Forms.Panel rightBox;
    private System.Windows.Forms.Button btnSnapshot;
    private System.Windows.Forms.CheckBox chkContinuous;
    private System.Windows.Forms.Label lblSpeed;
    private System.Windows.Forms.ComboBox cmbSpeed;
    private System.Windows.Forms.Label lblTime;
    private System.Windows.Forms.Panel seekBox;

    private void InitializeComponent()
    {
        topBar = new Panel();
        lblCam = new Label();
        cmbCamera = new ComboBox();
        lblDate = new Label();
        dtpDate = new DateTimePicker();
        btnRefresh = new Button();
        btnOpenFolder = new Button();
        leftPanel = new Panel();
        lstSegments = new ListView();
        colStart = new ColumnHeader();
        colSize = new ColumnHeader();
        centerPanel = new Panel();
        panelVideo = new Panel();
        panelControls = new Panel();
        seekBox = new Panel();
        leftBox = new Panel();
        btnPrev = new Button();
        btnPlay = new Button();
        btnNext = new Button();
        rightBox = new Panel();
        btnSnapshot = new Button();
        chkContinuous = new CheckBox();
        lblSpeed = new Label();
        cmbSpeed = new ComboBox();
        lblTime = new Label();
        trkSeek = new TrackBar();
        topBar.SuspendLayout();
        leftPanel.SuspendLayout();
        centerPanel.SuspendLayout();
        panelControls.SuspendLayout();
        seekBox.SuspendLayout();
        leftBox.SuspendLayout();
        rightBox.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)trkSeek).BeginInit();
        SuspendLayout();
        // 
        // leftPanel
        // 
        leftPanel.Controls.Add(lstSegments);
        leftPanel.Controls.Add(topBar);
        leftPanel.Dock = DockStyle.Left;
        leftPanel.Location = new Point(0, 0);
        leftPanel.Name = "leftPanel";
        leftPanel.Size = new Size(261, 835);
        leftPanel.TabIndex = 1;
        // 
        // lstSegments
        // 
        lstSegments.Columns.AddRange(new ColumnHeader[] { colStart, colSize });
        lstSegments.Dock = DockStyle.Fill;
        lstSegments.FullRowSelect = true;
        lstSegments.Location = new Point(0, 187);
        lstSegments.MultiSelect = false;
        lstSegments.Name = "lstSegments";
        lstSegments.Size = new Size(261, 648);
        lstSegments.TabIndex = 0;
        lstSegments.UseCompatibleStateImageBehavior = false;
        lstSegments.View = View.Details;
        lstSegments.DoubleClick += lstSegments_DoubleClick;
        // 
        // colStart
        // 
        colStart.Text = "시작 시각";
        colStart.Width = 100;
        // 
        // colSize
        // 
        colSize.Text = "크기";
        colSize.Width = 130;
        // 
        // topBar
        // 
        topBar.Controls.Add(lblCam);
        topBar.Controls.Add(cmbCamera);
        topBar.Controls.Add(lblDate);
        topBar.Controls.Add(dtpDate);
        topBar.Controls.Add(btnRefresh);
        topBar.Controls.Add(btnOpenFolder);
        topBar.Dock = DockStyle.Top;
        topBar.Location = new Point(0, 0);
        topBar.Name = "topBar";
        topBar.Size = new Size(261, 187);
        topBar.TabIndex = 1;
        // 
        // lblCam
        // 
        lblCam.AutoSize = true;
        lblCam.Location = new Point(13, 8);
        lblCam.Name = "lblCam";
        lblCam.Size = new Size(66, 25);
        lblCam.TabIndex = 0;
        lblCam.Text = "카메라";
        // 
        // cmbCamera
        // 
        cmbCamera.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbCamera.Location = new Point(13, 34);
        cmbCamera.Name = "cmbCamera";
        cmbCamera.Size = new Size(234, 33);
        cmbCamera.TabIndex = 1;
        cmbCamera.SelectedIndexChanged += cmbCamera_SelectedIndexChanged;
        // 
        // lblDate
        // 
        lblDate.AutoSize = true;
        lblDate.Location = new Point(13, 72);
        lblDate.Name = "lblDate";
        lblDate.Size = new Size(48, 25);
        lblDate.TabIndex = 2;
        lblDate.Text = "날짜";
        // 
        // dtpDate
        // 
        dtpDate.Format = DateTimePickerFormat.Short;
        dtpDate.Location = new Point(13, 101);
        dtpDate.Name = "dtpDate";
        dtpDate.Size = new Size(234, 31);
        dtpDate.TabIndex = 3;
        dtpDate.ValueChanged += dtpDate_ValueChanged;
        // 
        // btnRefresh
        // 
        btnRefresh.Location = new Point(13, 140);
        btnRefresh.Name = "btnRefresh";
        btnRefresh.Size = new Size(112, 36);
        btnRefresh.TabIndex = 4;
        btnRefresh.Text = "새로고침";
        btnRefresh.Click += btnRefresh_Click;
        // 
        // btnOpenFolder
        // 
        btnOpenFolder.Location = new Point(135, 140);
        btnOpenFolder.Name = "btnOpenFolder";
        btnOpenFolder.Size = new Size(112, 36);
        btnOpenFolder.TabIndex = 5;
        btnOpenFolder.Text = "폴더 열기";
        btnOpenFolder.Click += btnOpenFolder_Click;
        // 
        // centerPanel
        // 
        centerPanel.Controls.Add(panelVideo);
        centerPanel.Controls.Add(panelControls);
        centerPanel.Dock = DockStyle.Fill;
        centerPanel.Location = new Point(261, 0);
        centerPanel.Name = "centerPanel";
        centerPanel.Size = new Size(1232, 835);
        centerPanel.TabIndex = 0;
        // 
        // panelVideo
        // 
        panelVideo.BackColor = Color.Black;
        panelVideo.Dock = DockStyle.Fill;
        panelVideo.Location = new Point(0, 0);
        panelVideo.Name = "panelVideo";
        panelVideo.Size = new Size(1232, 775);
        panelVideo.TabIndex = 0;
        // 
        // panelControls
        // 
        panelControls.Controls.Add(seekBox);
        panelControls.Controls.Add(leftBox);
        panelControls.Controls.Add(rightBox);
        panelControls.Dock = DockStyle.Bottom;
        panelControls.Location = new Point(0, 775);
        panelControls.Name = "panelControls";
        panelControls.Size = new Size(1232, 60);
        panelControls.TabIndex = 1;
        // 
        // seekBox
        // 
        seekBox.Controls.Add(trkSeek);
        seekBox.Dock = DockStyle.Fill;
        seekBox.Location = new Point(282, 0);
        seekBox.Name = "seekBox";
        seekBox.Padding = new Padding(0, 15, 0, 0);
        seekBox.Size = new Size(404, 60);
        seekBox.TabIndex = 3;
        // 
        // leftBox
        // 
        leftBox.Controls.Add(btnPrev);
        leftBox.Controls.Add(btnPlay);
        leftBox.Controls.Add(btnNext);
        leftBox.Dock = DockStyle.Left;
        leftBox.Location = new Point(0, 0);
        leftBox.Name = "leftBox";
        leftBox.Size = new Size(282, 60);
        leftBox.TabIndex = 1;
        // 
        // btnPrev
        // 
        btnPrev.Location = new Point(6, 12);
        btnPrev.Name = "btnPrev";
        btnPrev.Size = new Size(63, 38);
        btnPrev.TabIndex = 0;
        btnPrev.Text = "◀◀";
        btnPrev.Click += btnPrev_Click;
        // 
        // btnPlay
        // 
        btnPlay.Location = new Point(76, 12);
        btnPlay.Name = "btnPlay";
        btnPlay.Size = new Size(124, 38);
        btnPlay.TabIndex = 1;
        btnPlay.Text = "▶ 재생";
        btnPlay.Click += btnPlay_Click;
        // 
        // btnNext
        // 
        btnNext.Location = new Point(206, 12);
        btnNext.Name = "btnNext";
        btnNext.Size = new Size(63, 38);
        btnNext.TabIndex = 2;
        btnNext.Text = "▶▶";
        btnNext.Click += btnNext_Click;
        // 
        // rightBox
        // 
        rightBox.Controls.Add(btnSnapshot);
        rightBox.Controls.Add(chkContinuous);
        rightBox.Controls.Add(lblSpeed);
        rightBox.Controls.Add(cmbSpeed);
        rightBox.Controls.Add(lblTime);
        rightBox.Dock = DockStyle.Right;
        rightBox.Location = new Point(686, 0);
        rightBox.Name = "rightBox";
        rightBox.Size = new Size(546, 60);
        rightBox.TabIndex = 2;
        // 
        // btnSnapshot
        // 
        btnSnapshot.Location = new Point(6, 12);
        btnSnapshot.Name = "btnSnapshot";
        btnSnapshot.Size = new Size(97, 38);
        btnSnapshot.TabIndex = 0;
        btnSnapshot.Text = "스냅샷";
        btnSnapshot.Click += btnSnapshot_Click;
        // 
        // chkContinuous
        // 
        chkContinuous.AutoSize = true;
        chkContinuous.Checked = true;
        chkContinuous.CheckState = CheckState.Checked;
        chkContinuous.Location = new Point(134, 16);
        chkContinuous.Name = "chkContinuous";
        chkContinuous.Size = new Size(110, 29);
        chkContinuous.TabIndex = 1;
        chkContinuous.Text = "연속재생";
        // 
        // lblSpeed
        // 
        lblSpeed.AutoSize = true;
        lblSpeed.Location = new Point(256, 18);
        lblSpeed.Name = "lblSpeed";
        lblSpeed.Size = new Size(48, 25);
        lblSpeed.TabIndex = 2;
        lblSpeed.Text = "속도";
        // 
        // cmbSpeed
        // 
        cmbSpeed.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbSpeed.Items.AddRange(new object[] { "0.5x", "1x", "2x", "4x", "8x" });
        cmbSpeed.Location = new Point(310, 14);
        cmbSpeed.Name = "cmbSpeed";
        cmbSpeed.Size = new Size(73, 33);
        cmbSpeed.TabIndex = 3;
        cmbSpeed.SelectedIndexChanged += cmbSpeed_SelectedIndexChanged;
        // 
        // lblTime
        // 
        lblTime.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lblTime.Location = new Point(386, 14);
        lblTime.Margin = new Padding(0);
        lblTime.Name = "lblTime";
        lblTime.Padding = new Padding(0, 0, 0, 6);
        lblTime.Size = new Size(149, 36);
        lblTime.TabIndex = 4;
        lblTime.Text = "00:00 / 00:00";
        lblTime.TextAlign = ContentAlignment.MiddleRight;
        // 
        // trkSeek
        // 
        trkSeek.Dock = DockStyle.Fill;
        trkSeek.Location = new Point(0, 15);
        trkSeek.Maximum = 1000;
        trkSeek.Name = "trkSeek";
        trkSeek.Size = new Size(404, 45);
        trkSeek.TabIndex = 0;
        trkSeek.TickStyle = TickStyle.None;
        trkSeek.Scroll += trkSeek_Scroll;
        // 
        // NvrPlayerForm
        // 
        AutoScaleDimensions = new SizeF(10F, 25F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1493, 835);
        Controls.Add(centerPanel);
        Controls.Add(leftPanel);
        MinimumSize = new Size(820, 520);
        Name = "NvrPlayerForm";
        Text = "NVR 플레이어";
        FormClosing += NvrPlayerForm_FormClosing;
        topBar.ResumeLayout(false);
        topBar.PerformLayout();
        leftPanel.ResumeLayout(false);
        centerPanel.ResumeLayout(false);
        panelControls.ResumeLayout(false);
        seekBox.ResumeLayout(false);
        seekBox.PerformLayout();
        leftBox.ResumeLayout(false);
        rightBox.ResumeLayout(false);
        rightBox.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)trkSeek).EndInit();
        ResumeLayout(false);
    }
}
