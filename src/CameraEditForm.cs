/*
 * Shows a fixed-size dialog with name, RTSP address and enabled fields, filled from the given
 * camera, or from a new NvrCamera when none is given. The constructor copies the camera's values
 * into the controls. The confirm click runs a blank check, and only when it passes does it write
 * the trimmed text and the check state back into that same Camera object and set DialogResult to
 * OK. Cancel leaves the object as it was.
 */
namespace ParkingNvr;

/// <summary>카메라 추가·편집 대화상자(이름, RTSP 주소, 사용). null이면 새 카메라, 아니면 그 카메라를 그대로 고친다.</summary>
public class CameraEditForm : Form
{
    private readonly TextBox txtName = new() { Location = new Point(110, 16), Size = new Size(420, 31) };
    private readonly TextBox txtUrl = new() { Location = new Point(110, 56), Size = new Size(420, 31) };
    private readonly CheckBox chkEnabled = new() { Location = new Point(110, 96), AutoSize = true, Text = "사용" };

    public NvrCamera Camera { get; }

    public CameraEditForm(NvrCamera? cam, string? ffmpegPath)
    {
        // Callers read Camera after OK. When editing, it is the very instance that was passed in,
        // so the changes are already visible to anyone holding that reference.
        Camera = cam ?? new NvrCamera();
        var btnOk = new Button { Location = new Point(330, 136), Size = new Size(96, 38), Text = "확인" };
        var btnCancel = new Button { Location = new Point(434, 136), Size = new Size(96, 38), Text = "취소", DialogResult = DialogResult.Cancel };
        btnOk.Click += btnOk_Click;
        Controls.AddRange(new Control[]
        {
            new Label { Location = new Point(14, 19), AutoSize = true, Text = "이름" }, txtName,
            new Label { Location = new Point(14, 59), AutoSize = true, Text = "RTSP 주소" }, txtUrl,
            chkEnabled, btnOk, btnCancel,
        });
        txtName.Text = Camera.Name;
        txtUrl.Text = Camera.RtspUrl;
        chkEnabled.Checked = Camera.Enabled;
        AcceptButton = btnOk;
        CancelButton = btnCancel;
        ClientSize = new Size(548, 190);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = cam == null ? "카메라 추가" : "카메라 편집";
        Theme.Apply(this);
    }

    private void btnOk_Click(object? sender, EventArgs e)
    {
        // A name or address made only of spaces counts as empty. Returning here keeps the dialog
        // open so the user can correct it.
        if (txtName.Text.Trim().Length == 0 || txtUrl.Text.Trim().Length == 0)
        {
            MessageBox.Show("이름과 RTSP 주소를 입력하세요.", Text);
            return;
        }
        Camera.Name = txtName.Text.Trim();
        Camera.RtspUrl = txtUrl.Text.Trim();
        Camera.Enabled = chkEnabled.Checked;
        DialogResult = DialogResult.OK;
        Close();
    }
}
