/*
 * Starts either as a Windows service hosting NvrService, when given --service, or as the tray GUI,
 * where a named mutex makes a second launch show a notice and exit.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ParkingNvr;

internal static class Program
{
    private static Mutex? _mutex;

    [STAThread]
    private static void Main(string[] args)
    {
        // 보조 서비스 모드(단일 인스턴스 뮤텍스 없음).
        if (args.Contains("--service"))
        {
            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddWindowsService(o => o.ServiceName = "ParkingNvr");
            builder.Services.AddHostedService<NvrService>();
            builder.Build().Run();
            return;
        }

        _mutex = new Mutex(true, "ParkingNvr_SingleInstance_2F1A", out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show("파킹 NVR이 이미 실행 중입니다. 트레이 아이콘을 확인하세요.",
                "ParkingNvr", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // A failure here is only logged, so the GUI still opens.
            LibVLCSharp.Shared.Core.Initialize();
        }
        catch (Exception e)
        {
            FileLog.Write("LibVLC 초기화 실패(재생 불가, 녹화는 정상): " + e.Message);
        }

        ApplicationConfiguration.Initialize();
        Theme.InitDarkMode();
        Application.Run(new MainForm());
        // Keeps the mutex reachable until the form closes, so it is not collected and released
        // early.
        GC.KeepAlive(_mutex);
    }
}
