/*
 * Covers saving and reloading settings through MainForm, the defaults ConfigStore gives for a
 * missing or malformed file, and camera import from a camelCase config. Find fetches a control by
 * name at any depth. CloseForReal sets MainForm's private _reallyClose field through reflection,
 * so Close exits the form instead of hiding it to the tray.
 */
using System.Reflection;
using ParkingNvr;

namespace ParkingNvr.Tests;

[Collection("nvr")]
public class SettingsTests
{
    private static readonly string ConfigPath = Path.Combine(ConfigStore.Dir, "config.json");

    /// <summary>
    /// Single throws unless exactly one control has this name, so a renamed or duplicated control
    /// fails the test.
    /// </summary>
    internal static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    /// <summary>트레이 메뉴의 종료처럼 실제로 닫는다(X는 트레이로 숨기기만 한다).</summary>
    internal static void CloseForReal(MainForm f)
    {
        typeof(MainForm).GetField("_reallyClose", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(f, true);
        f.Close();
    }

    [Fact]
    public void MainForm_SaveSettings_WritesConfigAndNextStartShowsThem()
    {
        NvrEnv.OnUiThread(() =>
        {
            var store = NvrEnv.TempDir();
            ConfigStore.Save(new NvrConfig { StorageRoot = store, AutoUpdate = false });

            var f = new MainForm();
            f.Show();
            Find<TextBox>(f, "txtFfmpeg").Text = "/usr/bin/ffmpeg";
            Find<NumericUpDown>(f, "numSeg").Value = 5;
            Find<NumericUpDown>(f, "numRet").Value = 7;
            Find<NumericUpDown>(f, "numMax").Value = 20;
            // Index 2 is saved as SegmentContainer.Ts, as the check below confirms.
            Find<ComboBox>(f, "cmbContainer").SelectedIndex = 2;
            Find<CheckBox>(f, "chkAudio").Checked = false;
            Find<Button>(f, "btnSaveSettings").PerformClick();
            Assert.Equal("설정 저장됨", Find<Label>(f, "lblStatus").Text);
            Assert.Contains("버전 " + UpdateChecker.CurrentVersion, Find<Label>(f, "lblVersion").Text);
            Assert.StartsWith("ParkingNvr v" + UpdateChecker.CurrentVersion, f.Text);
            // The storage usage label fills in later, so the test waits up to 3 seconds before
            // checking it.
            NvrEnv.Until(() => Find<Label>(f, "lblUsage").Text.StartsWith("저장소(/)"), 3);
            Assert.StartsWith("저장소(/)  여유", Find<Label>(f, "lblUsage").Text);
            CloseForReal(f);

            var cfg = ConfigStore.Load();
            Assert.Equal(("/usr/bin/ffmpeg", 5, 7, 20.0, SegmentContainer.Ts, false),
                (cfg.FfmpegPath, cfg.SegmentMinutes, cfg.RetentionDays, cfg.MaxStorageGB, cfg.Container, cfg.RecordAudio));
            // NvrId must be non-empty after saving, even though the seeded config set none.
            Assert.False(string.IsNullOrEmpty(cfg.NvrId));

            // A second form, never shown, must load the saved values into its controls.
            var again = new MainForm();
            Assert.Equal(store, Find<TextBox>(again, "txtStore").Text);
            Assert.Equal(5, Find<NumericUpDown>(again, "numSeg").Value);
            Assert.Equal(2, Find<ComboBox>(again, "cmbContainer").SelectedIndex);
            Assert.False(Find<CheckBox>(again, "chkAudio").Checked);
            CloseForReal(again);
        });
    }

    [Fact]
    public void ConfigStore_MissingOrBrokenFile_GivesDefaults()
    {
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        var missing = ConfigStore.Load();
        Assert.Equal((30, 14, SegmentContainer.Mp4), (missing.SegmentMinutes, missing.RetentionDays, missing.Container));
        Assert.Empty(missing.Cameras);

        // This JSON is truncated. Load must fall back to defaults without throwing, so
        // SegmentMinutes is 30, not 5.
        File.WriteAllText(ConfigPath, "{ \"SegmentMinutes\": 5, \"Container\": \"Avi\"");
        Assert.Equal(30, ConfigStore.Load().SegmentMinutes);
    }

    [Fact]
    public void EdgeImport_ReadCameras_CamelCaseBlankAndMissingFields()
    {
        var path = Path.Combine(NvrEnv.TempDir(), "config.json");
        File.WriteAllText(path, """
            { "cameras": [
                { "name": "입구", "rtspUrl": "  rtsp://10.0.0.5/live  ", "rtspEnabled": true },
                { "name": "빈 주소", "rtspUrl": "   " },
                { "rtspUrl": "rtsp://10.0.0.6/live" } ] }
            """);
        // Addresses are trimmed and entries with a blank address are dropped. A missing name
        // becomes 카메라 and a missing rtspEnabled becomes false.
        Assert.Equal(new[] { new EdgeCamera("입구", "rtsp://10.0.0.5/live", true), new EdgeCamera("카메라", "rtsp://10.0.0.6/live", false) },
            EdgeImport.ReadCameras(path));

        File.WriteAllText(path, "{ \"Cameras\": [ {");
        // A malformed file yields an empty list instead of an exception.
        Assert.Empty(EdgeImport.ReadCameras(path));
    }
}
