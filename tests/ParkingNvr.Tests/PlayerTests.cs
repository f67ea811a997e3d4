/*
 * Checks the recording player form against clips generated by ffmpeg, and checks the service-state
 * query against the sc.exe script, which keeps its state in a temp folder. Run launches a program,
 * optionally with extra environment variables, and returns its standard output followed by its
 * standard error.
 */
using System.Diagnostics;
using ParkingNvr;

namespace ParkingNvr.Tests;

[Collection("nvr")]
public class PlayerTests
{
    private static string Run(string exe, string args, IDictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var kv in env ?? new Dictionary<string, string>()) psi.EnvironmentVariables[kv.Key] = kv.Value;
        using var p = Process.Start(psi)!;
        var outp = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return outp;
    }

    [Fact]
    public void NvrPlayer_ListsCameraDateAndSegments_AndPlays()
    {
        NvrEnv.OnUiThread(() =>
        {
            var root = NvrEnv.TempDir();
            Directory.CreateDirectory(Path.Combine(root, "입구"));
            Directory.CreateDirectory(Path.Combine(root, "빈 폴더"));
            // Creates three 4-second clips at 10 fps, one on 14 March and two on 15 March. The
            // empty 빈 폴더 folder must not be listed as a camera.
            foreach (var name in new[] { "20240314_230000", "20240315_083000", "20240315_090000" })
                Run("ffmpeg", $"-v error -f lavfi -i testsrc=duration=4:size=320x240:rate=10 -pix_fmt yuv420p \"{Path.Combine(root, "입구", name + ".mp4")}\"");

            using var f = new NvrPlayerForm(new NvrConfig { StorageRoot = root });
            f.Show();
            Assert.Equal(new object[] { "입구" }, SettingsTests.Find<ComboBox>(f, "cmbCamera").Items.Cast<object>());
            // The date picker is expected to open on the latest day. As a result only the two 15
            // March segments are listed, each shown by its start time.
            Assert.Equal(new DateTime(2024, 3, 15), SettingsTests.Find<DateTimePicker>(f, "dtpDate").Value.Date);
            var segs = SettingsTests.Find<ListView>(f, "lstSegments");
            Assert.Equal(new[] { "08:30:00", "09:00:00" }, segs.Items.Cast<ListViewItem>().Select(i => i.Text));

            SettingsTests.Find<Button>(f, "btnPlay").PerformClick();
            var time = SettingsTests.Find<Label>(f, "lblTime");
            // Playback must reach 1 or 2 seconds within 15 seconds, the total must read 0:04, and
            // the first segment must be selected.
            Assert.True(NvrEnv.Until(() => time.Text.StartsWith("0:01") || time.Text.StartsWith("0:02"), 15), time.Text);
            Assert.EndsWith("/ 0:04", time.Text);
            Assert.True(segs.Items[0].Selected);
            f.Close();
        });
    }

    [Fact]
    public void ServiceControl_Query_ReadsTheThreeStates()
    {
        var dir = NvrEnv.TempDir();
        var env = new Dictionary<string, string> { ["SC_STUB_DIR"] = dir };
        // Set for this process so that ServiceControl.Query finds the script through PATH and uses
        // the same state folder. The same values go to Run for the direct sc calls.
        Environment.SetEnvironmentVariable("SC_STUB_DIR", dir);
        Environment.SetEnvironmentVariable("PATH", NvrEnv.Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        var sc = Path.Combine(NvrEnv.Stubs, "sc.exe");

        Assert.Equal(ServiceControl.State.NotInstalled, ServiceControl.Query());
        Run(sc, $"create {ServiceControl.Name} binPath= \"sleep 60\" start= auto", env);
        Assert.Equal(ServiceControl.State.Stopped, ServiceControl.Query());
        Run(sc, $"start {ServiceControl.Name}", env);
        Assert.Equal(ServiceControl.State.Running, ServiceControl.Query());
        Run(sc, $"delete {ServiceControl.Name}", env);
        Assert.Equal(ServiceControl.State.NotInstalled, ServiceControl.Query());
    }
}
