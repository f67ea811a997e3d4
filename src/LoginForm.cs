/*
 * Login dialog that collects an account kind, ID, password and server base URL. It saves the
 * server address into the config and then calls ServerSession.LoginAsync, closing with OK on
 * success. The data constructor preloads the server, ID and account kind from the config, while
 * the password is always left empty. Errors from the login call appear in the result label, and
 * the dialog stays open for another attempt.
 */
namespace ParkingNvr;

public class LoginForm : Form
{
    private readonly ServerSession _session = null!;
    private readonly NvrConfig _cfg = null!;

    private System.ComponentModel.IContainer? components;
    private Label lblInfo = null!;
    private RadioButton rbUser = null!;
    private RadioButton rbAdmin = null!;
    private Label lblId = null!;
    private TextBox txtId = null!;
    private Label lblPw = null!;
    private TextBox txtPw = null!;
    private Label lblServer = null!;
    private TextBox txtServer = null!;
    private Label lblResult = null!;
    private Button btnLogin = null!;
    private Button btnCancel = null!;

    public LoginForm()
    {
        InitializeComponent();
        Theme.Apply(this);
    }

    public LoginForm(ServerSession session, NvrConfig cfg) : this()
    {
        _session = session;
        _cfg = cfg;
        txtServer.Text = cfg.ServerBaseUrl;
        txtId.Text = cfg.AuthId;
        if (cfg.AuthKind == "admin") rbAdmin.Checked = true; else rbUser.Checked = true;
    }

    private async void btnLogin_Click(object sender, EventArgs e)
    {
        string id = txtId.Text.Trim();
        string pw = txtPw.Text;
        string server = txtServer.Text.Trim();
        if (id.Length == 0 || pw.Length == 0) { lblResult.Text = "아이디와 비밀번호를 입력하세요."; return; }
        // This is only a prefix check: any text starting with "http" in any case passes, "https"
        // included.
        if (!server.StartsWith("http", StringComparison.OrdinalIgnoreCase)) { lblResult.Text = "서버 주소가 올바르지 않습니다."; return; }

        // The address is saved before the login attempt, so it persists even when login fails.
        _cfg.ServerBaseUrl = server;
        ConfigStore.Save(_cfg);

        // Disabling the button during the await stops a second click from starting an overlapping
        // login; finally re-enables it in every case.
        btnLogin.Enabled = false;
        lblResult.ForeColor = Color.Gray;
        lblResult.Text = "로그인 중…";
        try
        {
            var kind = rbAdmin.Checked ? "admin" : "user";
            await _session.LoginAsync(kind, id, pw);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            lblResult.ForeColor = Color.Firebrick;
            lblResult.Text = ex.Message;
        }
        finally { btnLogin.Enabled = true; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) components?.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        lblInfo = new Label();
        rbUser = new RadioButton();
        rbAdmin = new RadioButton();
        lblId = new Label();
        txtId = new TextBox();
        lblPw = new Label();
        txtPw = new TextBox();
        lblServer = new Label();
        txtServer = new TextBox();
        lblResult = new Label();
        btnLogin = new Button();
        btnCancel = new Button();
        SuspendLayout();

        lblInfo.Location = new Point(16, 14);
        lblInfo.Name = "lblInfo";
        lblInfo.Size = new Size(573, 27);
        lblInfo.TabIndex = 0;
        lblInfo.Text = "miveza 계정으로 로그인 — 담당 카메라를 서버에서 가져옵니다.";

        rbUser.AutoSize = true;
        rbUser.Checked = true;
        rbUser.Location = new Point(18, 49);
        rbUser.Name = "rbUser";
        rbUser.Size = new Size(155, 29);
        rbUser.TabIndex = 1;
        rbUser.TabStop = true;
        rbUser.Text = "소유자(이메일)";

        rbAdmin.AutoSize = true;
        rbAdmin.Location = new Point(180, 49);
        rbAdmin.Name = "rbAdmin";
        rbAdmin.Size = new Size(197, 29);
        rbAdmin.TabIndex = 2;
        rbAdmin.Text = "매니저(관리자 계정)";

        lblId.AutoSize = true;
        lblId.Location = new Point(18, 90);
        lblId.Name = "lblId";
        lblId.Size = new Size(66, 25);
        lblId.TabIndex = 3;
        lblId.Text = "아이디";

        txtId.Location = new Point(113, 87);
        txtId.Name = "txtId";
        txtId.Size = new Size(331, 31);
        txtId.TabIndex = 4;

        lblPw.AutoSize = true;
        lblPw.Location = new Point(18, 129);
        lblPw.Name = "lblPw";
        lblPw.Size = new Size(84, 25);
        lblPw.TabIndex = 5;
        lblPw.Text = "비밀번호";

        txtPw.Location = new Point(113, 126);
        txtPw.Name = "txtPw";
        txtPw.Size = new Size(331, 31);
        txtPw.TabIndex = 6;
        txtPw.UseSystemPasswordChar = true;

        lblServer.AutoSize = true;
        lblServer.Location = new Point(18, 168);
        lblServer.Name = "lblServer";
        lblServer.Size = new Size(48, 25);
        lblServer.TabIndex = 7;
        lblServer.Text = "서버";

        txtServer.Location = new Point(113, 165);
        txtServer.Name = "txtServer";
        txtServer.Size = new Size(331, 31);
        txtServer.TabIndex = 8;

        lblResult.ForeColor = Color.Firebrick;
        lblResult.Location = new Point(117, 204);
        lblResult.Name = "lblResult";
        lblResult.Size = new Size(352, 22);
        lblResult.TabIndex = 9;

        btnLogin.Location = new Point(369, 239);
        btnLogin.Name = "btnLogin";
        btnLogin.Size = new Size(90, 36);
        btnLogin.TabIndex = 10;
        btnLogin.Text = "로그인";
        btnLogin.Click += btnLogin_Click;

        btnCancel.DialogResult = DialogResult.Cancel;
        btnCancel.Location = new Point(465, 239);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(90, 36);
        btnCancel.TabIndex = 11;
        btnCancel.Text = "취소";

        AcceptButton = btnLogin;
        AutoScaleDimensions = new SizeF(10f, 25f);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnCancel;
        ClientSize = new Size(582, 301);
        Controls.Add(lblInfo);
        Controls.Add(rbUser);
        Controls.Add(rbAdmin);
        Controls.Add(lblId);
        Controls.Add(txtId);
        Controls.Add(lblPw);
        Controls.Add(txtPw);
        Controls.Add(lblServer);
        Controls.Add(txtServer);
        Controls.Add(lblResult);
        Controls.Add(btnLogin);
        Controls.Add(btnCancel);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "LoginForm";
        StartPosition = FormStartPosition.CenterParent;
        Text = "서버 로그인";
        ResumeLayout(false);
        PerformLayout();
    }
}
