/*
 * A dialog that fetches the cameras offered by the server session, lets the user tick the ones
 * this recorder should take, and claims them on the server. LoadAsync runs when the form is first
 * shown and again on refresh. It fills the list in the same order as _cams, so a checked row index
 * maps straight to a camera. Import sends the ticked ids to ClaimAsync and keeps only the
 * server-confirmed cameras in Imported. It then reports any conflicts and closes with OK, after
 * which the caller reads Imported.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ParkingNvr
{
    public class ServerImportForm : Form
    {
        private readonly ServerSession _session;
        private System.ComponentModel.IContainer components;
        private Label lblInfo;
        private CheckedListBox clbCameras;
        private Button btnRefresh;
        private Button btnAll;
        private Button btnNone;
        private Button btnImport;
        private Button btnCancel;
        /// <summary>
        /// Server ids the caller already holds. Rows with these ids are marked as registered and
        /// start unticked.
        /// </summary>
        private readonly HashSet<long> _existing = new HashSet<long>();
        private List<ServerCameraDto> _cams = new List<ServerCameraDto>();

        public List<ServerCameraDto> Imported { get; } = new List<ServerCameraDto>();

        public ServerImportForm() { InitializeComponent(); Theme.Apply(this); }

        public ServerImportForm(ServerSession session, IEnumerable<long> existingServerIds) : this()
        {
            _session = session;
            foreach (var id in existingServerIds) _existing.Add(id);
            // Loading starts once the window is shown and runs again from the refresh button.
            Shown += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            SetBusy(true);
            lblInfo.Text = "담당 카메라를 불러오는 중…";
            clbCameras.Items.Clear();
            try
            {
                _cams = await _session.GetCamerasAsync();
                if (_cams.Count == 0)
                {
                    lblInfo.Text = "RTSP 주소가 등록된 담당 카메라가 없습니다.";
                    return;
                }
                lblInfo.Text = $"담당 카메라 {_cams.Count}대. 이 NVR에 등록(녹화)할 카메라를 선택하세요. (회색=다른 NVR 등록)";
                foreach (var c in _cams)
                {
                    // A claim by another recorder takes priority over being registered, so a
                    // camera with both shows the other-recorder tag.
                    string tag = c.ClaimedByOther ? "🚫 [다른 NVR" + (string.IsNullOrEmpty(c.NvrLabel) ? "" : ": " + c.NvrLabel) + "] "
                              : (_existing.Contains(c.Id) || c.ClaimedByMe) ? "✔ [등록됨] " : "";
                    int idx = clbCameras.Items.Add(tag + c.Display + "   —   " + c.RtspUrl);
                    // Only rows that are unclaimed and not already registered start ticked.
                    clbCameras.SetItemChecked(idx, !c.ClaimedByOther && !_existing.Contains(c.Id) && !c.ClaimedByMe);
                }
            }
            catch (System.Exception ex)
            {
                lblInfo.Text = "불러오기 실패: " + ex.Message;
            }
            finally { SetBusy(false); }
        }

        private void btnRefresh_Click(object sender, System.EventArgs e) { _ = LoadAsync(); }

        private void btnAll_Click(object sender, System.EventArgs e)
        {
            for (int i = 0; i < clbCameras.Items.Count; i++) clbCameras.SetItemChecked(i, true);
        }

        private void btnNone_Click(object sender, System.EventArgs e)
        {
            for (int i = 0; i < clbCameras.Items.Count; i++) clbCameras.SetItemChecked(i, false);
        }

        private async void btnImport_Click(object sender, System.EventArgs e)
        {
            var sel = new List<ServerCameraDto>();
            // Row i maps to _cams[i], and stopping at the shorter of the two keeps the index
            // inside both.
            for (int i = 0; i < clbCameras.Items.Count && i < _cams.Count; i++)
                if (clbCameras.GetItemChecked(i)) sel.Add(_cams[i]);

            if (sel.Count == 0)
            {
                MessageBox.Show("가져올 카메라를 하나 이상 선택하세요.", "가져오기");
                return;
            }

            SetBusy(true);
            try
            {
                var result = await _session.ClaimAsync(sel.Select(c => c.Id));
                var claimed = new HashSet<long>(result.Claimed);
                Imported.Clear();
                // The cameras come from _cams filtered by the server's claimed ids, not from the
                // selection, so a ticked camera the server refused is left out.
                Imported.AddRange(_cams.Where(c => claimed.Contains(c.Id)));

                if (result.Conflicts.Count > 0)
                {
                    var sb = new System.Text.StringBuilder("다음 카메라는 다른 NVR에 이미 등록되어 제외되었습니다:\n\n");
                    foreach (var cf in result.Conflicts)
                        sb.AppendLine($" · {cf.Name}  →  {(string.IsNullOrEmpty(cf.NvrLabel) ? "다른 NVR" : cf.NvrLabel)}");
                    MessageBox.Show(sb.ToString(), "일부 제외됨");
                }

                // Setting DialogResult before Close lets a ShowDialog caller see OK, while Cancel
                // comes from btnCancel.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("등록 실패: " + ex.Message, "가져오기");
            }
            finally { SetBusy(false); }
        }

        private void SetBusy(bool busy)
        {
            // btnCancel is not in this set, so the dialog can still be closed while busy.
            foreach (Control c in new Control[] { btnImport, btnRefresh, btnAll, btnNone, clbCameras })
                c.Enabled = !busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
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
            btnRefresh = new Button();
            btnAll = new Button();
            btnNone = new Button();
            btnImport = new Button();
            btnCancel = new Button();
            SuspendLayout();

            lblInfo.Location = new Point(12, 12);
            lblInfo.Name = "lblInfo";
            lblInfo.Size = new Size(596, 24);
            lblInfo.TabIndex = 0;
            lblInfo.Text = "담당 카메라를 불러오는 중…";

            clbCameras.CheckOnClick = true;
            clbCameras.HorizontalScrollbar = true;
            clbCameras.IntegralHeight = false;
            clbCameras.Location = new Point(12, 40);
            clbCameras.Name = "clbCameras";
            clbCameras.Size = new Size(596, 330);
            clbCameras.TabIndex = 1;

            btnRefresh.Location = new Point(12, 388);
            btnRefresh.Name = "btnRefresh";
            btnRefresh.Size = new Size(99, 42);
            btnRefresh.TabIndex = 2;
            btnRefresh.Text = "새로고침";
            btnRefresh.Click += btnRefresh_Click;

            btnAll.Location = new Point(123, 388);
            btnAll.Name = "btnAll";
            btnAll.Size = new Size(106, 42);
            btnAll.TabIndex = 3;
            btnAll.Text = "전체 선택";
            btnAll.Click += btnAll_Click;

            btnNone.Location = new Point(241, 388);
            btnNone.Name = "btnNone";
            btnNone.Size = new Size(106, 42);
            btnNone.TabIndex = 4;
            btnNone.Text = "전체 해제";
            btnNone.Click += btnNone_Click;

            btnImport.Location = new Point(412, 388);
            btnImport.Name = "btnImport";
            btnImport.Size = new Size(96, 42);
            btnImport.TabIndex = 5;
            btnImport.Text = "가져오기";
            btnImport.Click += btnImport_Click;

            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(516, 388);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(92, 42);
            btnCancel.TabIndex = 6;
            btnCancel.Text = "닫기";

            AutoScaleDimensions = new SizeF(10f, 25f);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new Size(623, 449);
            Controls.Add(lblInfo);
            Controls.Add(clbCameras);
            Controls.Add(btnRefresh);
            Controls.Add(btnAll);
            Controls.Add(btnNone);
            Controls.Add(btnImport);
            Controls.Add(btnCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ServerImportForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "서버에서 카메라 가져오기";
            ResumeLayout(false);
        }
    }
}
