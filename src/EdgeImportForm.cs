/*
 * Dialog that lists cameras from the edge config as checkable lines, pre-checks those whose RTSP
 * URL is not already known, and on import copies the checked entries into Selected. Rows are added
 * in the same order as the camera list, so row i always maps to _cams[i], and btnImport_Click
 * depends on that positional link. The parameterless constructor builds the controls and applies
 * the theme before the data constructor fills them.
 */
namespace ParkingNvr;

/// <summary>엣지앱 카메라 목록 가져오기 대화상자.</summary>
public class EdgeImportForm : Form
{
    private System.ComponentModel.IContainer? components;
    private Label lblInfo = null!;
    private CheckedListBox clbCameras = null!;
    private Button btnAll = null!;
    private Button btnNone = null!;
    private Button btnImport = null!;
    private Button btnCancel = null!;

    private List<EdgeCamera> _cams = new();

    public List<EdgeCamera> Selected { get; } = new();

    public EdgeImportForm()
    {
        InitializeComponent();
        Theme.Apply(this);
    }

    public EdgeImportForm(List<EdgeCamera> cams, HashSet<string> existingUrls) : this()
    {
        _cams = cams;
        lblInfo.Text = $"엣지앱(ParkingCapture)에서 RTSP 카메라 {cams.Count}대를 찾았습니다. 가져올 카메라를 선택하세요.";
        foreach (var c in cams)
        {
            // The lookup uses the trimmed URL, so the caller's set must hold trimmed URLs for
            // duplicates to be found; duplicates stay listed but are marked and left unchecked.
            bool dup = existingUrls.Contains(c.RtspUrl.Trim());
            var line = c.Name + "   —   " + c.RtspUrl + (dup ? "   (이미 있음)" : "");
            int idx = clbCameras.Items.Add(line);
            clbCameras.SetItemChecked(idx, !dup);
        }
    }

    private void btnAll_Click(object sender, EventArgs e)
    {
        for (int i = 0; i < clbCameras.Items.Count; i++) clbCameras.SetItemChecked(i, true);
    }

    private void btnNone_Click(object sender, EventArgs e)
    {
        for (int i = 0; i < clbCameras.Items.Count; i++) clbCameras.SetItemChecked(i, false);
    }

    private void btnImport_Click(object sender, EventArgs e)
    {
        // Cleared first so that clicking again after the empty-selection warning does not add the
        // same entries twice.
        Selected.Clear();
        for (int i = 0; i < clbCameras.Items.Count; i++)
            if (clbCameras.GetItemChecked(i)) Selected.Add(_cams[i]);
        // An empty selection keeps the dialog open instead of returning OK.
        if (Selected.Count == 0)
        {
            MessageBox.Show("가져올 카메라를 하나 이상 선택하세요.", "가져오기");
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) components?.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        lblInfo = new Label();
        clbCameras = new CheckedListBox();
        btnAll = new Button();
        btnNone = new Button();
        btnImport = new Button();
        btnCancel = new Button();
        SuspendLayout();

        lblInfo.Location = new Point(12, 12);
        lblInfo.Name = "lblInfo";
        lblInfo.Size = new Size(536, 24);
        lblInfo.TabIndex = 0;
        lblInfo.Text = "엣지앱에서 카메라를 찾았습니다.";

        clbCameras.CheckOnClick = true;
        clbCameras.HorizontalScrollbar = true;
        clbCameras.IntegralHeight = false;
        clbCameras.Location = new Point(12, 40);
        clbCameras.Name = "clbCameras";
        clbCameras.Size = new Size(642, 296);
        clbCameras.TabIndex = 1;

        btnAll.Location = new Point(16, 349);
        btnAll.Name = "btnAll";
        btnAll.Size = new Size(117, 40);
        btnAll.TabIndex = 2;
        btnAll.Text = "전체 선택";
        btnAll.Click += btnAll_Click;

        btnNone.Location = new Point(142, 349);
        btnNone.Name = "btnNone";
        btnNone.Size = new Size(117, 40);
        btnNone.TabIndex = 3;
        btnNone.Text = "전체 해제";
        btnNone.Click += btnNone_Click;

        btnImport.Location = new Point(410, 349);
        btnImport.Name = "btnImport";
        btnImport.Size = new Size(117, 42);
        btnImport.TabIndex = 4;
        btnImport.Text = "가져오기";
        btnImport.Click += btnImport_Click;

        btnCancel.DialogResult = DialogResult.Cancel;
        btnCancel.Location = new Point(537, 349);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(117, 42);
        btnCancel.TabIndex = 5;
        btnCancel.Text = "취소";

        AcceptButton = btnImport;
        AutoScaleDimensions = new SizeF(10f, 25f);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnCancel;
        ClientSize = new Size(666, 403);
        Controls.Add(lblInfo);
        Controls.Add(clbCameras);
        Controls.Add(btnAll);
        Controls.Add(btnNone);
        Controls.Add(btnImport);
        Controls.Add(btnCancel);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "EdgeImportForm";
        StartPosition = FormStartPosition.CenterParent;
        Text = "엣지앱에서 카메라 가져오기";
        ResumeLayout(false);
    }
}
