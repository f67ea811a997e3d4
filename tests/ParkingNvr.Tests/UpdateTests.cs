/*
 * Serves a five-byte installer and a generated manifest from a local Python HTTP server, then
 * tests that UpdateChecker reports only versions newer than its own and that a download succeeds
 * only when the manifest's SHA-256 matches. The constructor writes the installer and hashes it
 * before starting the server. Each test rewrites latest.json through Manifest before calling
 * CheckAsync, and Dispose stops the server.
 */
using System.Security.Cryptography;
using ParkingNvr;

namespace ParkingNvr.Tests;

[Collection("nvr")]
public sealed class UpdateTests : IDisposable
{
    private readonly string _dir = NvrEnv.TempDir();
    private readonly int _port = NvrEnv.FreePort();
    private readonly System.Diagnostics.Process _http;
    private readonly string _sha;

    public UpdateTests()
    {
        var installer = new byte[] { 1, 2, 3, 4, 5 };
        File.WriteAllBytes(Path.Combine(_dir, "ParkingNvrSetup.exe"), installer);
        using var sha = SHA256.Create();
        // Lowercase hex with the dashes removed, the form written into the manifest's sha256
        // field.
        _sha = BitConverter.ToString(sha.ComputeHash(installer)).Replace("-", "").ToLowerInvariant();
        _http = NvrEnv.Start("python3", $"-m http.server {_port} --bind 127.0.0.1", _port, _dir);
    }

    /// <summary>
    /// Each call overwrites latest.json in the served directory, replacing the previous manifest,
    /// and returns its URL.
    /// </summary>
    private string Manifest(string version, string sha)
    {
        File.WriteAllText(Path.Combine(_dir, "latest.json"),
            $"{{\"version\":\"{version}\",\"url\":\"http://127.0.0.1:{_port}/ParkingNvrSetup.exe\",\"sha256\":\"{sha}\"}}");
        return $"http://127.0.0.1:{_port}/latest.json";
    }

    [Fact]
    public async Task CheckAsync_OnlyNewerVersionIsAnUpdate()
    {
        Assert.Equal("99.0.0", (await UpdateChecker.CheckAsync(Manifest("99.0.0", _sha)))?.Version);
        // A version equal to the running one counts as no update.
        Assert.Null(await UpdateChecker.CheckAsync(Manifest(UpdateChecker.CurrentVersion, _sha)));
        Assert.Null(await UpdateChecker.CheckAsync(Manifest("0.0.1", _sha)));
    }

    [Fact]
    public async Task DownloadAsync_VerifiesHash_AndRemovesAMismatch()
    {
        var ok = await UpdateChecker.DownloadAsync((await UpdateChecker.CheckAsync(Manifest("99.0.0", _sha)))!);
        Assert.NotNull(ok);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(ok!));
        File.Delete(ok!);

        var bad = await UpdateChecker.CheckAsync(Manifest("99.0.0", new string('0', 64)));
        Assert.Null(await UpdateChecker.DownloadAsync(bad!));
        Assert.False(File.Exists(ok));
    }

    public void Dispose() => NvrEnv.Stop(_http);
}
