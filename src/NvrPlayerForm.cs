/*
 * Drives a recording playback window over LibVLC: picking a camera and date lists that day's
 * recorded segments, and a chosen row plays in an embedded video view. The row index in the list
 * matches the index in `_segments`, and `_curIndex` ties the list, the transport buttons and the
 * end-of-segment handler to one segment. A 300 ms timer polls the player to move the seek bar and
 * time label. If LibVLC cannot start, the form still opens with playback controls disabled, and
 * the null player short-circuits every handler that touches it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;

namespace ParkingNvr;

public partial class NvrPlayerForm : Form
{
    LibVLC? _libvlc;
    MediaPlayer? _player;
    NvrConfig _cfg = new NvrConfig();
    List<Recording> _segments = new List<Recording>();
    /// <summary>
    /// -1 means no segment is current.
    /// </summary>
    int _curIndex = -1;
    VideoView? _videoView;
    /// <summary>
    /// Set while the date picker is changed from code, so its change handler does not reload the
    /// list a second time.
    /// </summary>
    bool _suppressDate = false;
    System.Windows.Forms.Timer? _tick;

    public NvrPlayerForm()
    {
        InitializeComponent();
        Theme.Apply(this);
    }

    public NvrPlayerForm(NvrConfig cfg) : this()
    {
        _cfg = cfg;
        // Raises the speed handler before `SetupVlc`, while `_player` is still null, so that first
        // call sets no rate.
        cmbSpeed.SelectedIndex = 1;          // 1x
        SetupVlc();
        _tick = new System.Windows.Forms.Timer { Interval = 300 };
        _tick.Tick += Tick;
        _tick.Start();
        // Selecting a camera here raises the camera handler, which loads the date and segment
        // list.
        ReloadCameras();
    }

    void SetupVlc()
    {
        try
        {
            _libvlc = new LibVLC();
            _player = new MediaPlayer(_libvlc);
            _videoView = new VideoView { Dock = DockStyle.Fill, MediaPlayer = _player };
            panelVideo.Controls.Add(_videoView);
            _player.EndReached += (s, e) =>
            {
                // VLC 스레드에서 들어옴 → UI 스레드로 복귀
                try { BeginInvoke(new Action(OnSegmentEnded)); } catch { }
            };
        }
        catch (Exception ex)
        {
            FileLog.Write("VLC 초기화 실패: " + ex.Message);
            // 재생 기능을 쓸 수 없어도 폼 자체는 띄운다(녹화는 정상 동작 보장)
            panelVideo.Controls.Add(new Label
            {
                Dock = DockStyle.Fill, ForeColor = Color.White, BackColor = Color.Black,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "재생 엔진(LibVLC) 초기화에 실패했습니다.\n(녹화 기능은 정상입니다)"
            });
            // The timer still runs after this, but `Tick` returns at once because `_player` stays
            // null.
            foreach (Control c in new Control[] { btnPlay, btnPrev, btnNext, trkSeek, btnSnapshot, cmbSpeed, chkContinuous })
                c.Enabled = false;
        }
    }

    void ReloadCameras()
    {
        // Remembered before clearing so a refresh keeps the same camera when its folder still
        // exists.
        string? keep = cmbCamera.SelectedItem as string;
        cmbCamera.Items.Clear();
        foreach (var c in RecordingIndex.CameraFolders(_cfg.StorageRoot))
            cmbCamera.Items.Add(c);
        // With no camera folders the handler never fires, so the lists are emptied here directly.
        if (cmbCamera.Items.Count == 0)
        {
            _segments.Clear();
            lstSegments.Items.Clear();
            return;
        }
        if (keep != null && cmbCamera.Items.Contains(keep))
            cmbCamera.SelectedItem = keep;
        else
            cmbCamera.SelectedIndex = 0;
    }

    private void cmbCamera_SelectedIndexChanged(object sender, EventArgs e)
    {
        string? cam = cmbCamera.SelectedItem as string;
        // Also covers the handler firing for a change to no selection.
        if (cam == null)
            return;
        var dates = RecordingIndex.DatesFor(_cfg.StorageRoot, cam);
        if (dates.Count > 0)
        {
            _suppressDate = true;
            // Jumps to whichever date `DatesFor` lists first for this camera.
            dtpDate.Value = dates[0];
            _suppressDate = false;
        }
        // Called directly because the picker raises no change event when the new date equals the
        // old one.
        ReloadSegments();
    }

    private void dtpDate_ValueChanged(object sender, EventArgs e)
    {
        if (!_suppressDate)
            ReloadSegments();
    }

    void ReloadSegments()
    {
        lstSegments.Items.Clear();
        // The index follows the playing segment into the rebuilt list, so prev/next, resume and
        // continuous play go on from it; when it is not in the new list they start over.
        string? playing = _curIndex >= 0 && _curIndex < _segments.Count ? _segments[_curIndex].Path : null;
        string? cam = cmbCamera.SelectedItem as string;
        _segments = cam == null
            ? new List<Recording>()
            : RecordingIndex.ForCameraDate(_cfg.StorageRoot, cam, dtpDate.Value.Date);
        // Gives -1 when `playing` is null or that path is gone. For example, if 10:05:00 was at
        // index 3 and an earlier file is added, it becomes index 4.
        _curIndex = _segments.FindIndex(r => r.Path == playing);
        foreach (var r in _segments)
        {
            // Rows are added in `_segments` order, so a row index is also a segment index for
            // `PlaySegment`.
            var item = new ListViewItem(r.Start.ToString("HH:mm:ss"));
            item.SubItems.Add(StorageInfo.Human(r.Size));
            lstSegments.Items.Add(item);
        }
    }

    private void btnRefresh_Click(object sender, EventArgs e) { ReloadCameras(); }

    /// <summary>
    /// Ignores out-of-range indexes, so callers need not check bounds against an empty list.
    /// </summary>
    void PlaySegment(int i)
    {
        if (_player == null || _libvlc == null || i < 0 || i >= _segments.Count)
            return;
        _curIndex = i;
        if (i < lstSegments.Items.Count)
        {
            lstSegments.Items[i].Selected = true;
            lstSegments.Items[i].EnsureVisible();
        }
        try
        {
            using var media = new Media(_libvlc, _segments[i].Path, FromType.FromPath);
            _player.Play(media);
            btnPlay.Text = "❚❚ 일시정지";
        }
        catch (Exception ex)
        {
            FileLog.Write("재생 오류: " + ex.Message);
        }
    }

    void OnSegmentEnded()
    {
        // Runs on the UI thread through BeginInvoke. With continuous play off, or after the last
        // segment, or when the list no longer holds the ended one, the button only returns to its
        // play state.
        if (chkContinuous.Checked && _curIndex >= 0 && _curIndex + 1 < _segments.Count)
            PlaySegment(_curIndex + 1);
        else
            btnPlay.Text = "▶ 재생";
    }

    /// <summary>
    /// Toggles pause, resumes an already loaded segment, or otherwise starts the selected row,
    /// falling back to the first row.
    /// </summary>
    private void btnPlay_Click(object sender, EventArgs e)
    {
        if (_player == null)
            return;
        if (_player.IsPlaying)
        {
            _player.Pause();
            btnPlay.Text = "▶ 재생";
            return;
        }
        if (_curIndex >= 0 && _player.Media != null)
        {
            _player.Play();
            btnPlay.Text = "❚❚ 일시정지";
            return;
        }
        if (_segments.Count > 0)
        {
            int i = lstSegments.SelectedIndices.Count > 0 ? lstSegments.SelectedIndices[0] : 0;
            PlaySegment(i);
        }
    }

    private void lstSegments_DoubleClick(object sender, EventArgs e)
    {
        if (lstSegments.SelectedIndices.Count > 0)
            PlaySegment(lstSegments.SelectedIndices[0]);
    }

    private void btnPrev_Click(object sender, EventArgs e)
    {
        if (_curIndex > 0)
            PlaySegment(_curIndex - 1);
    }

    private void btnNext_Click(object sender, EventArgs e)
    {
        if (_curIndex + 1 < _segments.Count)
            PlaySegment(_curIndex + 1);
    }

    private void trkSeek_Scroll(object sender, EventArgs e)
    {
        // The track bar runs 0..1000 and `Position` runs 0..1, so a value of 250 seeks to a
        // quarter of the segment.
        if (_player != null && _player.IsSeekable)
            _player.Position = trkSeek.Value / 1000f;
    }

    private void cmbSpeed_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Index order matches the designer items "0.5x" to "8x"; any other index falls back to 1x.
        float r = cmbSpeed.SelectedIndex switch
        {
            0 => 0.5f,
            1 => 1f,
            2 => 2f,
            3 => 4f,
            4 => 8f,
            _ => 1f
        };
        _player?.SetRate(r);
    }

    private void btnSnapshot_Click(object sender, EventArgs e)
    {
        if (_player == null || !_player.IsPlaying)
        {
            MessageBox.Show("재생 중일 때 스냅샷을 찍을 수 있습니다.", "스냅샷");
            return;
        }
        try
        {
            // Snapshots go into a `_snapshots` folder under the storage root, named by local time
            // to the second.
            string dir = Path.Combine(_cfg.StorageRoot, "_snapshots");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, $"snap_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            // The player reports failure (e.g. no video output) by its return value, not by throwing.
            if (_player.TakeSnapshot(0, path, 0, 0))
                MessageBox.Show("스냅샷 저장됨:\n" + path, "스냅샷");
            else
                MessageBox.Show("스냅샷을 저장하지 못했습니다.", "스냅샷");
        }
        catch (Exception ex)
        {
            MessageBox.Show("스냅샷 실패: " + ex.Message, "스냅샷");
        }
    }

    private void btnOpenFolder_Click(object sender, EventArgs e)
    {
        string folder;
        // Opens the camera's own folder when one is selected, otherwise the storage root.
        if (cmbCamera.SelectedItem is string cam)
            folder = Path.Combine(_cfg.StorageRoot, cam);
        else
            folder = _cfg.StorageRoot;
        try
        {
            if (Directory.Exists(folder))
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
        }
        catch (Exception ex) { FileLog.Write("폴더 열기 실패: " + ex.Message); }
    }

    void Tick(object? sender, EventArgs e)
    {
        if (_player == null)
            return;
        // Both values are in milliseconds; `len` is not above zero until the media's length is
        // known.
        long len = _player.Length;
        long time = _player.Time;
        if (len > 0)
        {
            // `Capture` is true while the user drags the thumb, so the timer does not pull it back
            // mid-drag.
            if (!trkSeek.Capture)
                trkSeek.Value = Math.Clamp((int)(1000.0 * time / len), 0, 1000);
            lblTime.Text = Fmt(time) + " / " + Fmt(len);
        }
        else
            lblTime.Text = "00:00 / 00:00";
    }

    /// <summary>
    /// Negative input shows as 0:00. 65000 ms gives "1:05" and 3725000 ms gives "1:02:05".
    /// </summary>
    static string Fmt(long ms)
    {
        if (ms < 0) ms = 0;
        var t = TimeSpan.FromMilliseconds(ms);
        if (t.Hours > 0)
            return t.ToString(@"h\:mm\:ss");
        return t.ToString(@"m\:ss");
    }

    private void NvrPlayerForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        // The timer stops first so `Tick` does not read a player being disposed. Each step has its
        // own try so one failure does not skip the rest, and the view is released before the
        // player and the player before LibVLC.
        try { _tick?.Stop(); } catch { }
        try { _player?.Stop(); } catch { }
        try { _videoView?.Dispose(); } catch { }
        try { _player?.Dispose(); } catch { }
        try { _libvlc?.Dispose(); } catch { }
    }

    protected override void Dispose(bool disposing)
    {
        // `components` holds designer-created components; the LibVLC objects are released in the
        // closing handler instead.
        if (disposing)
            components?.Dispose();
        base.Dispose(disposing);
    }
}
