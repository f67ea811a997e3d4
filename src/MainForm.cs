/*
 * Main window of a camera recorder that keeps its settings in the NvrConfig loaded at startup. It
 * starts and stops a RecorderManager over the enabled cameras, and saving settings or changing the
 * camera list restarts recording so the change takes effect. Two timers drive it: a one-second
 * tick refreshes each camera's state and the disk figures, and a one-minute tick reports recording
 * cameras to the server session. Closing the window only hides it to the tray; the real shutdown
 * runs from the tray menu or before an update install. Windows service install and removal are
 * also handled here, and the service state is queried again afterwards.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace ParkingNvr;

/// <summary>
/// GUI 창. 저장 설정(분할·보관·최대·형식·오디오)을 저장하면 녹화 중인 카메라를 새 설정으로 재시작하고,
/// 카메라 추가/삭제도 재시작으로 반영한다. 타이머로 상태·디스크 사용량 갱신.
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// Null whenever recording is stopped; every "is running" check reads it through ?. or a
    /// pattern, so null counts as not running.
    /// </summary>
    private RecorderManager? _mgr;
    private string? _ffmpeg;
    private NvrConfig _cfg = new();
    private NotifyIcon? _tray;
    private System.Windows.Forms.Timer? _statusTimer;
    private System.Windows.Forms.Timer? _hbTimer;
    /// <summary>
    /// Assigned in the constructor; it stays null in designer mode because the constructor returns
    /// early there.
    /// </summary>
    private ServerSession _session = null!;
    /// <summary>
    /// When set, FormClosing lets the form close instead of hiding it to the tray.
    /// </summary>
    private bool _reallyClose;
    /// <summary>
    /// Cached recording-folder size and the time it was taken. They are written by a background
    /// task and read on the UI thread by UpdateStorage.
    /// </summary>
    private long _recSizeCache;
    private DateTime _recSizeAt = DateTime.MinValue;
    /// <summary>
    /// Stops a second folder-size scan from starting while one is still running.
    /// </summary>
    private volatile bool _recSizeBusy;

    public MainForm()
    {
        InitializeComponent();

        // 디자이너(VS/Rider) 전용: 런타임 초기화(트레이·타이머·ffmpeg 탐색 등) 없이 골격만 띄운다.
        if (System.ComponentModel.LicenseManager.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
            return;

        // An empty storage root is filled with a default and saved at once, so later start checks
        // and disk queries have a path.
        _cfg = ConfigStore.Load();
        if (string.IsNullOrWhiteSpace(_cfg.StorageRoot)) { _cfg.StorageRoot = StorageInfo.PickDefaultStorageRoot(); ConfigStore.Save(_cfg); }
        _ffmpeg = FfmpegLocator.Find(_cfg.FfmpegPath);

        // NVR 식별(기록 대장용). 설정에 없으면 생성해 저장(VMS의 DeviceId 와 같은 역할).
        var idDirty = false;
        // The id and label are created once and then persist, so the same NVR reports the same
        // identity on every run.
        if (string.IsNullOrWhiteSpace(_cfg.NvrId)) { _cfg.NvrId = Guid.NewGuid().ToString("N"); idDirty = true; }
        if (string.IsNullOrWhiteSpace(_cfg.NvrLabel)) { _cfg.NvrLabel = Environment.MachineName; idDirty = true; }
        if (idDirty) ConfigStore.Save(_cfg);

        _session = new ServerSession(_cfg);

        Theme.Apply(this);

        // 카메라 추가/편집/엣지 가져오기는 숨김 — 카메라는 서버에서 가져오기로 등록한다
        btnAdd.Visible = false;
        btnEdit.Visible = false;
        btnImportEdge.Visible = false;
        // InitializeComponent wires double-click to the edit handler. Removing it keeps the hidden
        // edit dialog unreachable.
        lstCameras.DoubleClick -= btnEdit_Click;
        // This closes the gaps left by the hidden buttons. Server import goes to x=2, delete to
        // 2+252+8=262, and the folder button to 262+80+8=350.
        btnServerImport.Location = new Point(2, 8);
        btnDel.Location = new Point(btnServerImport.Right + 8, 8);
        btnOpenCamFolder.Location = new Point(btnDel.Right + 8, 8);

        LoadConfigToUi();
        RefreshCameraList();
        SetupTray();
        SetupVersionAndService();

        _statusTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _statusTimer.Tick += StatusTick;
        _statusTimer.Start();

        _hbTimer = new System.Windows.Forms.Timer { Interval = 60_000 };
        _hbTimer.Tick += HeartbeatTick;
        _hbTimer.Start();

        Shown += (_, _) =>
        {
            if (_ffmpeg is null) lblStatus.Text = "ffmpeg 미발견 — 설정에서 경로 지정 필요";
            // Auto-start only needs one enabled camera. TryStart applies a stricter test and shows
            // a message box if no camera qualifies.
            if (_cfg.AutoStartRecording && _cfg.Cameras.Any(c => c.Enabled)) TryStart();
            // The task is discarded; the check waits 8 seconds and then runs without blocking the
            // Shown handler.
            if (_cfg.AutoUpdate) _ = DelayedUpdateCheck();
        };
    }

    // ---------- UI 바인딩 ----------

    private void LoadConfigToUi()
    {
        txtStore.Text = _cfg.StorageRoot;
        // This shows the resolved ffmpeg path when one was found, otherwise the configured path,
        // otherwise an empty box.
        txtFfmpeg.Text = _ffmpeg ?? _cfg.FfmpegPath ?? "";
        numSeg.Value = Clamp(_cfg.SegmentMinutes, 1, 240);
        numRet.Value = Clamp(_cfg.RetentionDays, 0, 3650);
        // The double is truncated to int, so 2.9 GB appears as 2. Saving then writes back the
        // displayed whole number.
        numMax.Value = Clamp((int)_cfg.MaxStorageGB, 0, 1_000_000);
        // The range 0–2 matches the three combo entries: mp4, mkv and ts.
        cmbContainer.SelectedIndex = Math.Clamp((int)_cfg.Container, 0, 2);
        chkAudio.Checked = _cfg.RecordAudio;
    }

    /// <summary>
    /// Returns decimal because NumericUpDown.Value is decimal. Out-of-range config values are
    /// pulled into the control's limits instead of throwing.
    /// </summary>
    private static decimal Clamp(int v, int lo, int hi) => Math.Clamp(v, lo, hi);

    private void RefreshCameraList()
    {
        lstCameras.Items.Clear();
        foreach (var c in _cfg.Cameras)
        {
            var item = new ListViewItem(c.Name);
            item.SubItems.Add(c.Enabled ? "대기" : "사용 안 함");
            item.SubItems.Add(c.RtspUrl);
            // The tag holds the very object stored in _cfg.Cameras, so Selected, Remove and edits
            // all act on the config entry itself.
            item.Tag = c;
            lstCameras.Items.Add(item);
        }
    }

    private NvrCamera? Selected() =>
        lstCameras.SelectedItems.Count > 0 ? lstCameras.SelectedItems[0].Tag as NvrCamera : null;

    // ---------- 녹화 제어 ----------

    private void btnStartStop_Click(object? sender, EventArgs e)
    {
        if (_mgr?.Running == true) StopRec();
        else TryStart();
    }

    private void TryStart()
    {
        if (_mgr?.Running == true) return;
        // The path is resolved from the text box first, even if it is unsaved, and falls back to
        // the saved path only when the box is blank.
        _ffmpeg = FfmpegLocator.Find(string.IsNullOrWhiteSpace(txtFfmpeg.Text) ? _cfg.FfmpegPath : txtFfmpeg.Text.Trim());
        if (_ffmpeg is null)
        {
            MessageBox.Show("ffmpeg.exe를 찾지 못했습니다.\n설정의 'ffmpeg' 경로를 지정하거나 앱 폴더에 ffmpeg.exe를 두세요.", "ParkingNvr");
            return;
        }
        if (string.IsNullOrWhiteSpace(_cfg.StorageRoot))
        {
            MessageBox.Show("저장 폴더를 지정하세요.", "ParkingNvr");
            return;
        }
        // A camera counts only if it is enabled, has a positive server id and has a non-blank RTSP
        // URL.
        if (!_cfg.Cameras.Any(c => c.Enabled && c.ServerCameraId > 0 && !string.IsNullOrWhiteSpace(c.RtspUrl)))
        {
            MessageBox.Show("녹화할 카메라가 없습니다.\n'서버에서 가져오기(로그인)'로 담당 카메라를 등록하세요.", "ParkingNvr");
            return;
        }
        try { Directory.CreateDirectory(_cfg.StorageRoot); }
        catch (Exception ex) { MessageBox.Show("저장 폴더 생성 실패: " + ex.Message, "ParkingNvr"); return; }

        // A fresh manager is built from the current config on every start; StopRec disposes the
        // previous one.
        _mgr = new RecorderManager(_cfg, _ffmpeg);
        _mgr.StartAll();
        // StatusTick keeps touching this flag every second while recording runs.
        GuiRecordingFlag.Touch(); // 서비스 조율: GUI가 실행 중(녹화 중)임을 알림
        btnStartStop.Text = "녹화 중지";
        lblStatus.Text = "녹화 중";
    }

    private void StopRec()
    {
        // The manager is stopped, disposed and nulled in that order. Nulling it is what makes
        // Running checks and timers treat recording as stopped.
        _mgr?.StopAll();
        _mgr?.Dispose();
        _mgr = null;
        GuiRecordingFlag.Clear();
        btnStartStop.Text = "전체 녹화 시작";
        lblStatus.Text = "중지됨";
        // The state column is reset here because StatusTick only rewrites it while recording runs.
        foreach (ListViewItem item in lstCameras.Items)
        {
            if (item.Tag is NvrCamera cam)
                item.SubItems[1].Text = cam.Enabled ? "대기" : "사용 안 함";
        }
    }

    /// <summary>녹화 중이면 새 설정으로 재시작 — 카메라/RTSP/정책 변경을 반영.</summary>
    private void RestartIfRunning()
    {
        // If TryStart then fails, for example because ffmpeg is now missing, recording stays
        // stopped and the user gets its message box.
        if (_mgr?.Running == true) { StopRec(); TryStart(); }
    }

    private void btnSaveSettings_Click(object? sender, EventArgs e)
    {
        _cfg.StorageRoot = txtStore.Text.Trim();
        // A blank box is stored as null, so FfmpegLocator.Find falls back to its own search.
        _cfg.FfmpegPath = string.IsNullOrWhiteSpace(txtFfmpeg.Text) ? null : txtFfmpeg.Text.Trim();
        _cfg.SegmentMinutes = (int)numSeg.Value;
        _cfg.RetentionDays = (int)numRet.Value;
        _cfg.MaxStorageGB = (double)numMax.Value;
        // SelectedIndex is -1 when nothing is chosen; that maps to 0, the first format.
        _cfg.Container = (SegmentContainer)Math.Max(0, cmbContainer.SelectedIndex);
        _cfg.RecordAudio = chkAudio.Checked;
        ConfigStore.Save(_cfg);
        // Unlike TryStart, this resolves from the just-saved config value.
        _ffmpeg = FfmpegLocator.Find(_cfg.FfmpegPath);
        lblStatus.Text = "설정 저장됨" + (_ffmpeg is null ? " (ffmpeg 미발견)" : "");
        RestartIfRunning();
    }

    private void btnBrowseStore_Click(object? sender, EventArgs e)
    {
        using var dlg = new FolderBrowserDialog { Description = "녹화 저장 폴더 선택" };
        if (Directory.Exists(txtStore.Text)) dlg.SelectedPath = txtStore.Text;
        if (dlg.ShowDialog(this) == DialogResult.OK) txtStore.Text = dlg.SelectedPath;
    }

    private void btnBrowseFfmpeg_Click(object? sender, EventArgs e)
    {
        using var dlg = new OpenFileDialog { Filter = "ffmpeg.exe|ffmpeg.exe|실행 파일 (*.exe)|*.exe" };
        if (dlg.ShowDialog(this) == DialogResult.OK) txtFfmpeg.Text = dlg.FileName;
    }

    // ---------- 카메라 ----------

    private void btnAdd_Click(object? sender, EventArgs e)
    {
        using var dlg = new CameraEditForm(null, _ffmpeg);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            _cfg.Cameras.Add(dlg.Camera);
            ConfigStore.Save(_cfg);
            RefreshCameraList();
            RestartIfRunning();
        }
    }

    private void btnEdit_Click(object? sender, EventArgs e)
    {
        var cam = Selected();
        if (cam is null) return;
        using var dlg = new CameraEditForm(cam, _ffmpeg);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            // Nothing is copied back here, so an edit persists only through changes the dialog
            // made to the same camera object.
            ConfigStore.Save(_cfg);
            RefreshCameraList();
            RestartIfRunning();  // RTSP 주소 변경 = 재시작
        }
    }

    private void btnDel_Click(object? sender, EventArgs e)
    {
        var cam = Selected();
        if (cam is null) return;
        if (MessageBox.Show($"'{cam.Name}' 카메라를 목록에서 삭제할까요?\n(이미 녹화된 파일은 지워지지 않습니다)",
                "삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _cfg.Cameras.Remove(cam);
        ConfigStore.Save(_cfg);
        // Fire-and-forget release of the server assignment. It happens only for server cameras
        // while logged in; otherwise the server is not told.
        if (cam.ServerCameraId > 0 && _session.IsLoggedIn) _ = _session.ReleaseAsync([cam.ServerCameraId]);
        RefreshCameraList();
        RestartIfRunning();
    }

    private void btnOpenCamFolder_Click(object? sender, EventArgs e)
    {
        var cam = Selected();
        // With no selection the storage root opens. Otherwise the camera's subfolder opens, named
        // with Sanitize, so "Gate A/B" maps to "Gate A_B".
        OpenFolder(cam is null ? _cfg.StorageRoot : Path.Combine(_cfg.StorageRoot, Sanitize(cam.Name)));
    }

    private void btnPlayer_Click(object? sender, EventArgs e)
    {
        new NvrPlayerForm(_cfg).Show();
    }

    private void btnImportEdge_Click(object? sender, EventArgs e)
    {
        var cfgPath = EdgeImport.FindEdgeConfig();
        if (cfgPath is null)
        {
            MessageBox.Show("엣지앱(ParkingCapture) 설정을 찾지 못했습니다.\n같은 PC에 엣지앱이 설치되어 있어야 합니다.\n(%ProgramData%\\ParkingCapture\\config.json)",
                "엣지앱에서 가져오기");
            return;
        }
        var found = EdgeImport.ReadCameras(cfgPath);
        if (found.Count == 0)
        {
            MessageBox.Show("엣지앱 설정에 RTSP 주소가 있는 카메라가 없습니다.", "엣지앱에서 가져오기");
            return;
        }
        // URLs are trimmed and compared case-insensitively. Each added URL also goes into this
        // set, which blocks duplicates within a single import.
        var existing = new HashSet<string>(_cfg.Cameras.Select(c => c.RtspUrl.Trim()), StringComparer.OrdinalIgnoreCase);
        using var dlg = new EdgeImportForm(found, existing);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        int added = 0, skipped = 0;
        foreach (var ec in dlg.Selected)
        {
            if (existing.Contains(ec.RtspUrl.Trim())) { skipped++; continue; }
            _cfg.Cameras.Add(new NvrCamera { Name = ec.Name, RtspUrl = ec.RtspUrl, Enabled = true });
            existing.Add(ec.RtspUrl.Trim());
            added++;
        }
        if (added > 0) { ConfigStore.Save(_cfg); RefreshCameraList(); RestartIfRunning(); }
        lblStatus.Text = $"엣지앱에서 카메라 {added}대 가져옴" + (skipped > 0 ? $" (중복 {skipped} 제외)" : "");
    }

    /// <summary>
    /// 서버에서 가져오기 — 서버의 담당 카메라를 RTSP 주소와 함께 녹화 목록에 추가.
    /// 이미 추가된 카메라(ServerCameraId 일치)는 건너뛴다. 로그인 안 돼 있으면 먼저 로그인 창.
    /// </summary>
    private void btnServerImport_Click(object? sender, EventArgs e)
    {
        if (!_session.IsLoggedIn)
        {
            using var login = new LoginForm(_session, _cfg);
            if (login.ShowDialog(this) != DialogResult.OK) return;
            lblStatus.Text = "서버 로그인: " + _session.Who;
        }

        var existingIds = _cfg.Cameras.Where(c => c.ServerCameraId > 0).Select(c => c.ServerCameraId).ToList();
        using var dlg = new ServerImportForm(_session, existingIds);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        int added = 0;
        // The set also skips repeated ids inside dlg.Imported, not only ones already configured.
        var have = new HashSet<long>(existingIds);
        foreach (var cam in dlg.Imported)
        {
            if (have.Contains(cam.Id)) continue;
            _cfg.Cameras.Add(new NvrCamera { Name = cam.Display, RtspUrl = cam.RtspUrl, Enabled = true, ServerCameraId = cam.Id });
            have.Add(cam.Id);
            added++;
        }
        if (added > 0) { ConfigStore.Save(_cfg); RefreshCameraList(); RestartIfRunning(); }
        // The count is reported even when it is zero.
        lblStatus.Text = $"서버에서 {added}대 등록·가져옴 (로그인: {_session.Who})";
    }

    // ---------- 자동 업데이트 ----------

    private async Task DelayedUpdateCheck()
    {
        try { await Task.Delay(8000); } catch { }
        // The form may have been closed during the 8-second wait.
        if (IsDisposed) return;
        CheckUpdatesAsync(false);
    }

    private async void CheckUpdatesAsync(bool showUpToDate)
    {
        UpdateInfo? info;
        // A failed check is reported only when the user asked for it; the startup check stays quiet.
        try { info = await UpdateChecker.CheckAsync(_cfg.UpdateManifestUrl); }
        catch (Exception ex)
        {
            if (showUpToDate) MessageBox.Show("업데이트 확인 실패: " + ex.Message, "업데이트");
            return;
        }
        // A null result means no newer version is available.
        if (info is null)
        {
            if (showUpToDate) MessageBox.Show("최신 버전입니다. (현재 " + UpdateChecker.CurrentVersion + ")", "업데이트");
            return;
        }
        if (MessageBox.Show($"새 버전 {info.Version} 이(가) 있습니다. 지금 업데이트할까요?\n(설치 중 프로그램이 잠깐 종료됩니다)",
                "업데이트", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        lblStatus.Text = "업데이트 " + info.Version + " 다운로드 중…";
        var path = await UpdateChecker.DownloadAsync(info);
        if (path is null) { MessageBox.Show("업데이트 다운로드/검증에 실패했습니다.", "업데이트"); lblStatus.Text = ""; return; }

        // Recording stops before the installer launches. _reallyClose is set so FormClosing does
        // not cancel the exit and hide to the tray.
        StopRec();                                   // 녹화를 먼저 깔끔히 멈춘다(파일 조각 보존)
        UpdateChecker.LaunchInstaller(path, silent: true);
        _reallyClose = true;
        Application.Exit();
    }

    // ---------- 서버 하트비트 ----------

    private async void HeartbeatTick(object? sender, EventArgs e)
    {
        // Does nothing unless recording runs and the session is logged in.
        if (_mgr is not { Running: true } || !_session.IsLoggedIn) return;
        // 정상 녹화 중(Recording)인 카메라만 살아있다고 보고
        var ids = new List<long>();
        foreach (var cam in _cfg.Cameras)
        {
            // Recorders are keyed by the local camera Id, while the server gets ServerCameraId.
            // Connecting, reconnecting and error states are left out.
            if (cam.ServerCameraId > 0 && cam.Enabled && _mgr.Recorders.TryGetValue(cam.Id, out var rec)
                && rec.State == RecorderState.Recording)
                ids.Add(cam.ServerCameraId);
        }
        if (ids.Count == 0) return;
        // Failures are ignored; the next minute's tick sends a fresh list.
        try { await _session.HeartbeatAsync(ids); } catch { }
    }

    private void StatusTick(object? sender, EventArgs e)
    {
        if (_mgr is { Running: true })
        {
            GuiRecordingFlag.Touch(); // 서비스 조율: 녹화 중 갱신(서비스는 신선할 때만 대기)
            foreach (ListViewItem item in lstCameras.Items)
            {
                if (item.Tag is not NvrCamera cam) continue;
                var txt = !cam.Enabled ? "사용 안 함"
                    : _mgr.Recorders.TryGetValue(cam.Id, out var r) ? StateText(r.State) : "대기";
                item.SubItems[1].Text = txt;
            }
        }
        UpdateStorage();
    }

    private void UpdateStorage()
    {
        var (total, used, free) = StorageInfo.DriveUsage(_cfg.StorageRoot);
        if (total > 0)
        {
            progUsage.Maximum = 1000;
            // The bar is in tenths of a percent: 250 GB used of 1000 GB gives 250. The clamp keeps
            // the value in range.
            progUsage.Value = Math.Clamp((int)(1000.0 * used / total), 0, 1000);
        }
        // 녹화 폴더 크기는 무거우므로 20초에 한 번만 백그라운드에서 갱신
        if (!_recSizeBusy && (DateTime.UtcNow - _recSizeAt).TotalSeconds > 20)
        {
            _recSizeBusy = true;
            // The root is captured first, so a scan already running keeps measuring the old folder
            // even if the setting changes.
            var root = _cfg.StorageRoot;
            Task.Run(() => { _recSizeCache = StorageInfo.DirSize(root); _recSizeAt = DateTime.UtcNow; _recSizeBusy = false; });
        }
        // "D:\NVR" gives "D:\". A null root gives an empty string.
        var drive = Path.GetPathRoot(_cfg.StorageRoot) ?? "";
        lblUsage.Text = total > 0
            ? $"저장소({drive})  여유 {StorageInfo.Human(free)} / 전체 {StorageInfo.Human(total)}   ·   녹화 {StorageInfo.Human(_recSizeCache)}"
            : "저장소: 경로 확인 필요";
    }

    /// <summary>
    /// Any state without its own case, including unknown ones, shows as waiting.
    /// </summary>
    private static string StateText(RecorderState s) => s switch
    {
        RecorderState.Recording => "● 녹화 중",
        RecorderState.Connecting => "연결 중…",
        RecorderState.Reconnecting => "재연결 중…",
        RecorderState.Error => "오류",
        _ => "대기",
    };

    // ---------- 트레이·서비스·창 ----------

    private void SetupTray()
    {
        _tray = new NotifyIcon { Icon = Theme.AppIcon() ?? SystemIcons.Application, Text = "ParkingNvr", Visible = true };
        var menu = new ContextMenuStrip();
        menu.Items.Add("열기", null, (_, _) => ShowFromTray());
        menu.Items.Add("NVR 플레이어", null, (s, e) => btnPlayer_Click(s, e));
        menu.Items.Add("업데이트 확인", null, (_, _) => CheckUpdatesAsync(true));
        menu.Items.Add("서버 로그아웃", null, (_, _) => { _session.Logout(); lblStatus.Text = "서버 로그아웃됨"; });
        menu.Items.Add(new ToolStripSeparator());
        // This sets the flag before Close, so FormClosing runs the full cleanup instead of hiding.
        menu.Items.Add("종료(녹화 중지)", null, (_, _) => { _reallyClose = true; Close(); });
        Theme.ApplyMenuDark(menu);
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowFromTray();
    }

    internal static string AppVersion()
    {
        var v = Application.ProductVersion ?? "";
        var plus = v.IndexOf('+');                       // 빌드 해시 꼬리 제거
        // "1.2.3+abc" becomes "1.2.3"; a version without '+' is returned unchanged.
        return plus >= 0 ? v[..plus] : v;
    }

    /// <summary>제목에 버전 표시 + 서비스 설치 상태 표시/버튼 갱신.</summary>
    private void SetupVersionAndService()
    {
        Text = "ParkingNvr v" + AppVersion() + " — CCTV 녹화기";
        RefreshServiceUi();
    }

    private void RefreshServiceUi()
    {
        var st = ServiceControl.Query();
        lblVersion.Text = "버전 " + AppVersion() + "  ·  서비스: " + ServiceControl.StateText(st);
        // Install is enabled only when the service is not installed. Remove is enabled in every
        // other state, including ones that are merely stopped or unknown.
        btnInstallSvc.Enabled = st == ServiceControl.State.NotInstalled;
        btnRemoveSvc.Enabled = st != ServiceControl.State.NotInstalled;
    }

    private void btnInstallSvc_Click(object? sender, EventArgs e)
    {
        if (MessageBox.Show(this,
                "이 PC를 백그라운드 녹화 서비스로 등록합니다.\n" +
                "부팅 직후부터 자동 녹화되며, 이 창을 닫아도 녹화가 계속됩니다.\n\n" +
                "계속하면 관리자 권한(UAC) 창이 뜹니다 — “예”를 눌러주세요.",
                "서비스 설치", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;

        Cursor = Cursors.WaitCursor;
        try { ServiceControl.Install(); }
        finally { Cursor = Cursors.Default; }

        // The result of Install is not inspected. After a short pause that blocks the UI thread,
        // the state is queried again and that decides which message is shown.
        System.Threading.Thread.Sleep(700);
        RefreshServiceUi();
        if (ServiceControl.Query() == ServiceControl.State.NotInstalled)
            MessageBox.Show(this, "서비스 설치가 취소되었거나 실패했습니다(관리자 권한이 필요합니다).",
                "서비스 설치", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else
            lblStatus.Text = "서비스 설치됨 — 백그라운드 자동 녹화";
    }

    private void btnRemoveSvc_Click(object? sender, EventArgs e)
    {
        if (MessageBox.Show(this,
                "백그라운드 녹화 서비스를 제거합니다.\n" +
                "제거 후에는 이 창(GUI)을 열어둘 때만 녹화됩니다.\n\n" +
                "계속하면 관리자 권한(UAC) 창이 뜹니다 — “예”를 눌러주세요.",
                "서비스 제거", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;

        Cursor = Cursors.WaitCursor;
        try { ServiceControl.Remove(); }
        finally { Cursor = Cursors.Default; }

        // Success or failure is again judged only from the re-queried state.
        System.Threading.Thread.Sleep(700);
        RefreshServiceUi();
        lblStatus.Text = ServiceControl.Query() == ServiceControl.State.NotInstalled
            ? "서비스 제거됨" : "서비스 제거가 취소되었거나 실패했습니다";
    }

    private void ShowFromTray()
    {
        // The window was hidden by the minimize handler, so it must be shown and un-minimized
        // before Activate can bring it forward.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void MainForm_Resize(object? sender, EventArgs e)
    {
        if (WindowState == FormWindowState.Minimized) Hide();   // 최소화 = 트레이로
    }

    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // X는 트레이로만 내린다(백그라운드 계속 녹화). 실제 종료는 트레이 메뉴.
        if (!_reallyClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            _tray?.ShowBalloonTip(1500, "ParkingNvr", "백그라운드에서 계속 녹화합니다. 트레이 아이콘으로 열 수 있습니다.", ToolTipIcon.Info);
            return;
        }
        _statusTimer?.Stop();
        _hbTimer?.Stop();
        GuiRecordingFlag.Clear();
        // Only Dispose is called here, with no StopAll. The flag is cleared before that.
        _mgr?.Dispose();
        // The icon is hidden before it is disposed so it does not stay in the notification area.
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
    }

    // ---------- 유틸 ----------

    internal static string Sanitize(string s)
    {
        foreach (var ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '_');
        // Invalid characters become '_' and the result is trimmed. A name that ends up empty, such
        // as "   ", becomes "cam".
        s = s.Trim(); return s.Length == 0 ? "cam" : s;
    }

    private static void OpenFolder(string dir)
    {
        // The folder is created first so Explorer always has a target. Any failure, creation or
        // launch, is silently ignored.
        try { Directory.CreateDirectory(dir); Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true }); }
        catch { /* ignore */ }
    }

    // ---------- 디자이너 ----------

    private System.ComponentModel.IContainer? components = null;
    /// <summary>
    /// Declared with null! because InitializeComponent assigns every control before the constructor
    /// uses it.
    /// </summary>
    private Panel panelTop = null!;
    private Button btnStartStop = null!;
    private Button btnPlayer = null!;
    private Label lblStatus = null!;
    private Label lblVersion = null!;
    private Button btnInstallSvc = null!;
    private Button btnRemoveSvc = null!;
    private GroupBox grpCameras = null!;
    private ListView lstCameras = null!;
    private ColumnHeader colName = null!;
    private ColumnHeader colState = null!;
    private ColumnHeader colUrl = null!;
    private Panel camBar = null!;
    private Button btnAdd = null!;
    private Button btnEdit = null!;
    private Button btnDel = null!;
    private Button btnOpenCamFolder = null!;
    private Button btnImportEdge = null!;
    private Button btnServerImport = null!;
    private GroupBox grpSettings = null!;
    private Label lblStore = null!;
    private TextBox txtStore = null!;
    private Button btnBrowseStore = null!;
    private Label lblFfmpeg = null!;
    private TextBox txtFfmpeg = null!;
    private Button btnBrowseFfmpeg = null!;
    private Label lblSeg = null!;
    private NumericUpDown numSeg = null!;
    private Label lblRet = null!;
    private NumericUpDown numRet = null!;
    private Label lblMax = null!;
    private NumericUpDown numMax = null!;
    private Label lblCont = null!;
    private ComboBox cmbContainer = null!;
    private CheckBox chkAudio = null!;
    private Label lblUsage = null!;
    private ProgressBar progUsage = null!;
    private Button btnSaveSettings = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing) components?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout. Values set here, such as a 30-minute segment, 14 days and audio checked,
    /// are defaults that LoadConfigToUi overwrites. Docking follows WinForms reverse z-order, so
    /// grpCameras, added first with Fill, takes the space left between the top panel and the bottom
    /// settings group.
    /// </summary>
    private void InitializeComponent()
    {
        panelTop = new Panel();
        btnStartStop = new Button();
        btnPlayer = new Button();
        lblStatus = new Label();
        lblVersion = new Label();
        btnInstallSvc = new Button();
        btnRemoveSvc = new Button();
        grpCameras = new GroupBox();
        lstCameras = new ListView();
        colName = new ColumnHeader();
        colState = new ColumnHeader();
        colUrl = new ColumnHeader();
        camBar = new Panel();
        btnAdd = new Button();
        btnEdit = new Button();
        btnDel = new Button();
        btnOpenCamFolder = new Button();
        btnImportEdge = new Button();
        btnServerImport = new Button();
        grpSettings = new GroupBox();
        lblStore = new Label();
        txtStore = new TextBox();
        btnBrowseStore = new Button();
        lblFfmpeg = new Label();
        txtFfmpeg = new TextBox();
        btnBrowseFfmpeg = new Button();
        lblSeg = new Label();
        numSeg = new NumericUpDown();
        lblRet = new Label();
        numRet = new NumericUpDown();
        lblMax = new Label();
        numMax = new NumericUpDown();
        lblCont = new Label();
        cmbContainer = new ComboBox();
        chkAudio = new CheckBox();
        lblUsage = new Label();
        progUsage = new ProgressBar();
        btnSaveSettings = new Button();
        panelTop.SuspendLayout();
        grpCameras.SuspendLayout();
        camBar.SuspendLayout();
        grpSettings.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)numSeg).BeginInit();
        ((System.ComponentModel.ISupportInitialize)numRet).BeginInit();
        ((System.ComponentModel.ISupportInitialize)numMax).BeginInit();
        SuspendLayout();

        // panelTop
        panelTop.Controls.Add(btnStartStop);
        panelTop.Controls.Add(btnPlayer);
        panelTop.Controls.Add(lblStatus);
        panelTop.Controls.Add(lblVersion);
        panelTop.Controls.Add(btnInstallSvc);
        panelTop.Controls.Add(btnRemoveSvc);
        panelTop.Dock = DockStyle.Top;
        panelTop.Location = new Point(15, 15);
        panelTop.Name = "panelTop";
        panelTop.Size = new Size(1080, 60);
        panelTop.TabIndex = 1;

        // btnStartStop
        btnStartStop.Location = new Point(10, 9);
        btnStartStop.Name = "btnStartStop";
        btnStartStop.Size = new Size(150, 42);
        btnStartStop.TabIndex = 0;
        btnStartStop.Text = "전체 녹화 시작";
        btnStartStop.Click += btnStartStop_Click;

        // btnPlayer
        btnPlayer.Location = new Point(170, 9);
        btnPlayer.Name = "btnPlayer";
        btnPlayer.Size = new Size(203, 42);
        btnPlayer.TabIndex = 1;
        btnPlayer.Text = "NVR 플레이어 열기";
        btnPlayer.Click += btnPlayer_Click;

        // lblStatus
        lblStatus.AutoSize = true;
        lblStatus.Location = new Point(388, 18);
        lblStatus.Name = "lblStatus";
        lblStatus.Size = new Size(72, 25);
        lblStatus.TabIndex = 2;
        lblStatus.Text = "대기 중";

        // lblVersion
        lblVersion.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblVersion.Location = new Point(520, 17);
        lblVersion.Name = "lblVersion";
        lblVersion.Size = new Size(232, 25);
        lblVersion.TabIndex = 3;
        lblVersion.Text = "버전 확인 중…";
        lblVersion.TextAlign = ContentAlignment.MiddleRight;

        // btnInstallSvc
        btnInstallSvc.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnInstallSvc.Location = new Point(760, 9);
        btnInstallSvc.Name = "btnInstallSvc";
        btnInstallSvc.Size = new Size(150, 42);
        btnInstallSvc.TabIndex = 4;
        btnInstallSvc.Text = "서비스 설치";
        btnInstallSvc.Click += btnInstallSvc_Click;

        // btnRemoveSvc
        btnRemoveSvc.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnRemoveSvc.Location = new Point(916, 9);
        btnRemoveSvc.Name = "btnRemoveSvc";
        btnRemoveSvc.Size = new Size(150, 42);
        btnRemoveSvc.TabIndex = 5;
        btnRemoveSvc.Text = "서비스 제거";
        btnRemoveSvc.Click += btnRemoveSvc_Click;

        // grpCameras
        grpCameras.Controls.Add(lstCameras);
        grpCameras.Controls.Add(camBar);
        grpCameras.Dock = DockStyle.Fill;
        grpCameras.Location = new Point(15, 75);
        grpCameras.Name = "grpCameras";
        grpCameras.Padding = new Padding(8);
        grpCameras.Size = new Size(1080, 393);
        grpCameras.TabIndex = 0;
        grpCameras.TabStop = false;
        grpCameras.Text = "카메라";

        // lstCameras
        lstCameras.Columns.AddRange(new[] { colName, colState, colUrl });
        lstCameras.Dock = DockStyle.Fill;
        lstCameras.FullRowSelect = true;
        lstCameras.Location = new Point(8, 32);
        lstCameras.MultiSelect = false;
        lstCameras.Name = "lstCameras";
        lstCameras.Size = new Size(1064, 296);
        lstCameras.TabIndex = 0;
        lstCameras.UseCompatibleStateImageBehavior = false;
        lstCameras.View = View.Details;
        lstCameras.DoubleClick += btnEdit_Click;

        colName.Text = "이름";
        colName.Width = 350;
        colState.Text = "상태";
        colState.Width = 120;
        colUrl.Text = "RTSP 주소";
        colUrl.Width = 520;

        // camBar
        camBar.Controls.Add(btnAdd);
        camBar.Controls.Add(btnEdit);
        camBar.Controls.Add(btnDel);
        camBar.Controls.Add(btnOpenCamFolder);
        camBar.Controls.Add(btnImportEdge);
        camBar.Controls.Add(btnServerImport);
        camBar.Dock = DockStyle.Bottom;
        camBar.Location = new Point(8, 328);
        camBar.Name = "camBar";
        camBar.Size = new Size(1064, 57);
        camBar.TabIndex = 1;

        // btnAdd
        btnAdd.Location = new Point(2, 8);
        btnAdd.Name = "btnAdd";
        btnAdd.Size = new Size(80, 42);
        btnAdd.TabIndex = 0;
        btnAdd.Text = "추가";
        btnAdd.Click += btnAdd_Click;

        // btnEdit
        btnEdit.Location = new Point(88, 8);
        btnEdit.Name = "btnEdit";
        btnEdit.Size = new Size(80, 42);
        btnEdit.TabIndex = 1;
        btnEdit.Text = "편집";
        btnEdit.Click += btnEdit_Click;

        // btnDel
        btnDel.Location = new Point(174, 8);
        btnDel.Name = "btnDel";
        btnDel.Size = new Size(80, 42);
        btnDel.TabIndex = 2;
        btnDel.Text = "삭제";
        btnDel.Click += btnDel_Click;

        // btnOpenCamFolder
        btnOpenCamFolder.Location = new Point(260, 8);
        btnOpenCamFolder.Name = "btnOpenCamFolder";
        btnOpenCamFolder.Size = new Size(100, 42);
        btnOpenCamFolder.TabIndex = 3;
        btnOpenCamFolder.Text = "폴더 열기";
        btnOpenCamFolder.Click += btnOpenCamFolder_Click;

        // btnImportEdge
        btnImportEdge.Location = new Point(366, 8);
        btnImportEdge.Name = "btnImportEdge";
        btnImportEdge.Size = new Size(203, 42);
        btnImportEdge.TabIndex = 4;
        btnImportEdge.Text = "엣지앱에서 가져오기";
        btnImportEdge.Click += btnImportEdge_Click;

        // btnServerImport
        btnServerImport.Location = new Point(576, 8);
        btnServerImport.Name = "btnServerImport";
        btnServerImport.Size = new Size(252, 42);
        btnServerImport.TabIndex = 5;
        btnServerImport.Text = "서버에서 가져오기(로그인)";
        btnServerImport.Click += btnServerImport_Click;

        // grpSettings
        grpSettings.Controls.Add(lblStore);
        grpSettings.Controls.Add(txtStore);
        grpSettings.Controls.Add(btnBrowseStore);
        grpSettings.Controls.Add(lblFfmpeg);
        grpSettings.Controls.Add(txtFfmpeg);
        grpSettings.Controls.Add(btnBrowseFfmpeg);
        grpSettings.Controls.Add(lblSeg);
        grpSettings.Controls.Add(numSeg);
        grpSettings.Controls.Add(lblRet);
        grpSettings.Controls.Add(numRet);
        grpSettings.Controls.Add(lblMax);
        grpSettings.Controls.Add(numMax);
        grpSettings.Controls.Add(lblCont);
        grpSettings.Controls.Add(cmbContainer);
        grpSettings.Controls.Add(chkAudio);
        grpSettings.Controls.Add(lblUsage);
        grpSettings.Controls.Add(progUsage);
        grpSettings.Controls.Add(btnSaveSettings);
        grpSettings.Dock = DockStyle.Bottom;
        grpSettings.Location = new Point(15, 468);
        grpSettings.Name = "grpSettings";
        grpSettings.Size = new Size(1080, 218);
        grpSettings.TabIndex = 2;
        grpSettings.TabStop = false;
        grpSettings.Text = "저장·녹화 설정";

        // lblStore
        lblStore.AutoSize = true;
        lblStore.Location = new Point(14, 32);
        lblStore.Name = "lblStore";
        lblStore.Size = new Size(90, 25);
        lblStore.TabIndex = 0;
        lblStore.Text = "저장 폴더";

        // txtStore
        txtStore.Location = new Point(115, 29);
        txtStore.Name = "txtStore";
        txtStore.Size = new Size(810, 31);
        txtStore.TabIndex = 1;

        // btnBrowseStore
        btnBrowseStore.Location = new Point(946, 24);
        btnBrowseStore.Name = "btnBrowseStore";
        btnBrowseStore.Size = new Size(124, 37);
        btnBrowseStore.TabIndex = 2;
        btnBrowseStore.Text = "찾기";
        btnBrowseStore.Click += btnBrowseStore_Click;

        // lblFfmpeg
        lblFfmpeg.AutoSize = true;
        lblFfmpeg.Location = new Point(14, 74);
        lblFfmpeg.Name = "lblFfmpeg";
        lblFfmpeg.Size = new Size(72, 25);
        lblFfmpeg.TabIndex = 3;
        lblFfmpeg.Text = "ffmpeg";

        // txtFfmpeg
        txtFfmpeg.Location = new Point(115, 71);
        txtFfmpeg.Name = "txtFfmpeg";
        txtFfmpeg.Size = new Size(810, 31);
        txtFfmpeg.TabIndex = 4;

        // btnBrowseFfmpeg
        btnBrowseFfmpeg.Location = new Point(946, 68);
        btnBrowseFfmpeg.Name = "btnBrowseFfmpeg";
        btnBrowseFfmpeg.Size = new Size(124, 37);
        btnBrowseFfmpeg.TabIndex = 5;
        btnBrowseFfmpeg.Text = "찾기";
        btnBrowseFfmpeg.Click += btnBrowseFfmpeg_Click;

        // lblSeg
        lblSeg.AutoSize = true;
        lblSeg.Location = new Point(14, 117);
        lblSeg.Name = "lblSeg";
        lblSeg.Size = new Size(76, 25);
        lblSeg.TabIndex = 6;
        lblSeg.Text = "분할(분)";

        // numSeg
        numSeg.Location = new Point(96, 114);
        numSeg.Maximum = 240;
        numSeg.Minimum = 1;
        numSeg.Name = "numSeg";
        numSeg.Size = new Size(69, 31);
        numSeg.TabIndex = 7;
        numSeg.Value = 30;

        // lblRet
        lblRet.AutoSize = true;
        lblRet.Location = new Point(172, 117);
        lblRet.Name = "lblRet";
        lblRet.Size = new Size(76, 25);
        lblRet.TabIndex = 8;
        lblRet.Text = "보관(일)";

        // numRet
        numRet.Location = new Point(258, 114);
        numRet.Maximum = 3650;
        numRet.Name = "numRet";
        numRet.Size = new Size(69, 31);
        numRet.TabIndex = 9;
        numRet.Value = 14;

        // lblMax
        lblMax.AutoSize = true;
        lblMax.Location = new Point(337, 117);
        lblMax.Name = "lblMax";
        lblMax.Size = new Size(82, 25);
        lblMax.TabIndex = 10;
        lblMax.Text = "최대(GB)";

        // numMax
        numMax.Location = new Point(426, 114);
        numMax.Maximum = 1_000_000;
        numMax.Name = "numMax";
        numMax.Size = new Size(73, 31);
        numMax.TabIndex = 11;

        // lblCont
        lblCont.AutoSize = true;
        lblCont.Location = new Point(514, 117);
        lblCont.Name = "lblCont";
        lblCont.Size = new Size(48, 25);
        lblCont.TabIndex = 12;
        lblCont.Text = "형식";

        // cmbContainer
        cmbContainer.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbContainer.Items.AddRange(new object[] { "mp4", "mkv", "ts" });
        cmbContainer.Location = new Point(568, 114);
        cmbContainer.Name = "cmbContainer";
        cmbContainer.Size = new Size(89, 33);
        cmbContainer.TabIndex = 13;

        // chkAudio
        chkAudio.AutoSize = true;
        chkAudio.Checked = true;
        chkAudio.CheckState = CheckState.Checked;
        chkAudio.Location = new Point(684, 116);
        chkAudio.Name = "chkAudio";
        chkAudio.Size = new Size(92, 29);
        chkAudio.TabIndex = 14;
        chkAudio.Text = "오디오";

        // lblUsage
        lblUsage.AutoSize = true;
        lblUsage.Location = new Point(14, 153);
        lblUsage.Name = "lblUsage";
        lblUsage.Size = new Size(94, 25);
        lblUsage.TabIndex = 15;
        lblUsage.Text = "저장소: —";

        // progUsage
        progUsage.Location = new Point(20, 185);
        progUsage.Name = "progUsage";
        progUsage.Size = new Size(898, 16);
        progUsage.TabIndex = 16;

        // btnSaveSettings
        btnSaveSettings.Location = new Point(946, 166);
        btnSaveSettings.Name = "btnSaveSettings";
        btnSaveSettings.Size = new Size(124, 38);
        btnSaveSettings.TabIndex = 17;
        btnSaveSettings.Text = "저장·적용";
        btnSaveSettings.Click += btnSaveSettings_Click;

        // MainForm
        AutoScaleDimensions = new SizeF(10F, 25F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1110, 701);
        Controls.Add(grpCameras);
        Controls.Add(panelTop);
        Controls.Add(grpSettings);
        MinimumSize = new Size(720, 560);
        Name = "MainForm";
        Padding = new Padding(15);
        Text = "ParkingNvr — CCTV 녹화기";
        FormClosing += MainForm_FormClosing;
        Resize += MainForm_Resize;
        panelTop.ResumeLayout(false);
        panelTop.PerformLayout();
        grpCameras.ResumeLayout(false);
        camBar.ResumeLayout(false);
        grpSettings.ResumeLayout(false);
        grpSettings.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)numSeg).EndInit();
        ((System.ComponentModel.ISupportInitialize)numRet).EndInit();
        ((System.ComponentModel.ISupportInitialize)numMax).EndInit();
        ResumeLayout(false);
    }
}
