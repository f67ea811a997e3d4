// 대역(stand-in): LibVLCSharp.WinForms는 패키지로 받을 수 없어 그 VideoView 자리를 채운다.
// 핸들이 생기면 MediaPlayer에 이 컨트롤의 창을 넘긴다(Windows는 Hwnd, 그 밖은 X11 XWindow).
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms;

public class VideoView : Control
{
    private MediaPlayer? _mediaPlayer;

    public VideoView() => BackColor = Color.Black;

    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set { _mediaPlayer = value; Attach(); }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Attach();
    }

    private void Attach()
    {
        if (_mediaPlayer == null || !IsHandleCreated) return;
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) _mediaPlayer.Hwnd = Handle;
        else _mediaPlayer.XWindow = (uint)Handle;
    }
}
