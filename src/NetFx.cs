namespace ParkingNvr;

/// <summary>.NET 6 이상에서만 생성되는 ApplicationConfiguration을 net48용으로 둔다.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>net48에 없는 Math.Clamp(int) — 호출부는 그대로 둔다.</summary>
internal static class MathCompat
{
    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }
}
