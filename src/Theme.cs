using System.Runtime.InteropServices;

namespace ParkingNvr;

/// <summary>어두운 화면 테마 — 폼·컨트롤·트레이 메뉴를 한 팔레트로 칠한다.</summary>
public static class Theme
{
    private static readonly Color Back = Color.FromArgb(32, 32, 36);
    private static readonly Color Panel = Color.FromArgb(45, 45, 50);
    private static readonly Color Fore = Color.FromArgb(230, 230, 230);
    private static readonly Color Border = Color.FromArgb(80, 80, 88);

    [DllImport("uxtheme.dll", EntryPoint = "#135")]
    private static extern int SetPreferredAppMode(int mode);

    /// <summary>첫 창을 띄우기 전에 호출 — Windows 기본 메뉴·스크롤바도 어둡게(그 밖의 OS는 할 일 없음).</summary>
    public static void InitDarkMode()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        try { SetPreferredAppMode(2); } catch { }   // 2 = ForceDark(Windows 10 1903 이상)
    }

    /// <summary>폼과 그 안의 모든 컨트롤을 어둡게 칠한다.</summary>
    public static void Apply(Control root)
    {
        // 날짜 선택은 배경을 바꿀 수 없어 글자색만 어둡게 두면 보이지 않는다
        if (root is DateTimePicker) return;
        root.BackColor = root is TextBoxBase or ListControl or ListView or NumericUpDown ? Panel : Back;
        root.ForeColor = Fore;
        // 배율 조정으로 글자보다 낮아진 버튼·라벨은 글자가 아예 그려지지 않으므로 글자 높이만큼은 둔다
        if (root is Label { AutoSize: false }) root.MinimumSize = new Size(0, root.Font.Height + 2);
        if (root is Button b)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Border;
            b.BackColor = Panel;
            b.MinimumSize = new Size(0, b.Font.Height + 10);
        }
        foreach (Control c in root.Controls) Apply(c);
    }

    public static void ApplyMenuDark(ToolStrip menu)
    {
        menu.RenderMode = ToolStripRenderMode.System;
        menu.BackColor = Panel;
        menu.ForeColor = Fore;
        foreach (ToolStripItem item in menu.Items) { item.BackColor = Panel; item.ForeColor = Fore; }
    }

    /// <summary>실행 파일의 아이콘. 얻지 못하면 null.</summary>
    public static Icon? AppIcon()
    {
        try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { return null; }
    }
}
