/*
 * Manages this program's Windows service entry through sc.exe. Query runs sc query and maps its
 * text output to a State. Install and Remove write a short batch script and run it elevated, so
 * the user sees an elevation prompt and success depends on the script's exit code. The installed
 * service runs this same executable with a --service argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ParkingNvr
{
    public static class ServiceControl
    {
        public const string Name = "ParkingNvr";
        public const string Display = "파킹 NVR 녹화 서비스";
        private const string Desc = "IP카메라 RTSP를 30분 mp4로 자동 녹화하는 백그라운드 서비스";

        public enum State { NotInstalled, Stopped, Running, Unknown }

        public static State Query()
        {
            try
            {
                var psi = new ProcessStartInfo("sc.exe", "query " + Name)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                {
                    if (p == null) return State.Unknown;
                    // Both streams are read to the end before waiting, so the child process cannot
                    // stall on a full pipe.
                    string outp = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    // ExitCode is read after this wait. If sc has not finished within four
                    // seconds, that read throws and the catch returns Unknown.
                    p.WaitForExit(4000);
                    // 1060 is the Windows error code for a service that does not exist.
                    if (p.ExitCode == 1060 || outp.Contains("1060")) return State.NotInstalled;
                    if (outp.Contains("RUNNING")) return State.Running;
                    // Pending and paused states all count as Stopped.
                    if (outp.Contains("STOPPED") || outp.Contains("STOP_PENDING") || outp.Contains("START_PENDING") || outp.Contains("PAUSED"))
                        return State.Stopped;
                    return State.Unknown;
                }
            }
            catch { return State.Unknown; }
        }

        public static string StateText(State s)
        {
            switch (s)
            {
                case State.Running: return "실행 중";
                case State.Stopped: return "설치됨(중지)";
                case State.NotInstalled: return "미설치";
                default: return "확인 불가";
            }
        }

        public static bool Install()
        {
            string exe = Application.ExecutablePath;
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            // Switches the console to UTF-8, matching the BOM-less UTF-8 file written below, so
            // the non-ASCII display name and description reach sc intact.
            sb.AppendLine("chcp 65001 >nul");
            sb.AppendLine($"sc create {Name} binPath= \"\\\"{exe}\\\" --service\" start= auto DisplayName= \"{Display}\"");
            sb.AppendLine($"sc description {Name} \"{Desc}\"");
            // On failure, the service restarts after 5000 ms, and the failure count resets after
            // 86400 seconds, which is one day.
            sb.AppendLine($"sc failure {Name} reset= 86400 actions= restart/5000");
            sb.AppendLine($"sc start {Name}");
            return RunElevatedBatch(sb.ToString());
        }

        public static bool Remove()
        {
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine($"sc stop {Name}");
            sb.AppendLine($"sc delete {Name}");
            return RunElevatedBatch(sb.ToString());
        }

        private static bool RunElevatedBatch(string script)
        {
            // TickCount in the file name keeps separate runs from sharing one script file.
            string bat = Path.Combine(Path.GetTempPath(), $"pnvr_svc_{Environment.TickCount}.bat");
            try
            {
                File.WriteAllText(bat, script, new UTF8Encoding(false));
                var psi = new ProcessStartInfo(bat)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (var p = Process.Start(psi))
                {
                    if (p == null) return false;
                    // A script still running after 30 seconds makes the ExitCode read throw, and
                    // the catch then returns false.
                    p.WaitForExit(30000);
                    return p.ExitCode == 0;
                }
            }
            catch (System.ComponentModel.Win32Exception) { return false; }
            catch { return false; }
            finally { try { File.Delete(bat); } catch { } }
        }
    }
}
