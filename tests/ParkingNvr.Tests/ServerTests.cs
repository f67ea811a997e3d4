/*
 * Runs the login dialog and ServerSession against the parking-server script. Each test uses a
 * fresh NvrId so its claims do not collide with another test's. The assertions depend on the
 * accounts, camera ids and claims the script serves.
 */
using ParkingNvr;

namespace ParkingNvr.Tests;

[Collection("nvr")]
public class ServerTests(NvrEnv env)
{
    private NvrConfig Config() => new() { ServerBaseUrl = env.ServerUrl, NvrId = "nvr-test-" + Guid.NewGuid().ToString("N"), NvrLabel = "테스트 NVR" };

    [Fact]
    public void LoginForm_RefusesBadInput_ShowsServerText_ThenLogsIn()
    {
        NvrEnv.OnUiThread(() =>
        {
            var cfg = Config();
            var session = new ServerSession(cfg);
            using var f = new LoginForm(session, cfg);
            f.Show();
            var id = SettingsTests.Find<TextBox>(f, "txtId");
            var pw = SettingsTests.Find<TextBox>(f, "txtPw");
            var server = SettingsTests.Find<TextBox>(f, "txtServer");
            var result = SettingsTests.Find<Label>(f, "lblResult");
            var login = SettingsTests.Find<Button>(f, "btnLogin");

            id.Text = "owner@example.com";
            login.PerformClick();
            // The password is still empty, so the form refuses before contacting the server.
            Assert.Equal("아이디와 비밀번호를 입력하세요.", result.Text);

            pw.Text = "wrong";
            server.Text = "127.0.0.1:" + env.ServerPort;
            login.PerformClick();
            // An address without a scheme is rejected as invalid, with no request made.
            Assert.Equal("서버 주소가 올바르지 않습니다.", result.Text);

            server.Text = env.ServerUrl;
            login.PerformClick();
            // Login runs asynchronously, so the test pumps messages until the busy text changes.
            // Wrong credentials must leave the session logged out.
            Assert.True(NvrEnv.Until(() => result.Text != "로그인 중…", 10));
            Assert.Equal("아이디 또는 비밀번호가 일치하지 않습니다.", result.Text);
            Assert.False(session.IsLoggedIn);

            pw.Text = "owner1234";
            login.PerformClick();
            Assert.True(NvrEnv.Until(() => f.DialogResult == DialogResult.OK, 10));
            Assert.True(session.IsLoggedIn);
            Assert.Equal("owner@example.com (소유자)", session.Who);
            var saved = ConfigStore.Load();
            // A successful login saves the account kind, the id and the protected password, which
            // is read back here through Secrets.Unprotect.
            Assert.Equal(("user", "owner@example.com"), (saved.AuthKind, saved.AuthId));
            Assert.Equal("owner1234", Secrets.Unprotect(saved.AuthPasswordEnc));
        });
    }

    [Fact]
    public async Task ServerSession_ListsTagsAndClaims_WithConflictSkipAndRelease()
    {
        var cfg = Config();
        var session = new ServerSession(cfg);
        await session.LoginAsync("admin", "manager", "manager1234");
        // The admin account sees cameras 5 and 6, while the user account sees 1, 2 and 3.
        Assert.Equal(new long[] { 5, 6 }, (await session.GetCamerasAsync()).Select(c => c.Id));

        await session.LoginAsync("user", "owner@example.com", "owner1234");
        var cams = await session.GetCamerasAsync();
        Assert.Equal(new long[] { 1, 2, 3 }, cams.Select(c => c.Id));
        var held = cams.Single(c => c.Id == 3);
        Assert.True(held.ClaimedByOther);
        Assert.Equal("지하 NVR", held.NvrLabel);
        Assert.Equal("본관 주차장 · A구역 · 입구", cams[0].Display);

        // Claiming 1, 3 and 5 splits three ways. 1 is claimed. 3 is a conflict because another NVR
        // holds it. 5 is skipped because it is not in this account's list.
        var r = await session.ClaimAsync(new long[] { 1, 3, 5 });
        Assert.Equal(new long[] { 1 }, r.Claimed);
        Assert.Equal(3, Assert.Single(r.Conflicts).Id);
        Assert.Equal(new long[] { 5 }, r.Skipped);
        Assert.True((await session.GetCamerasAsync()).Single(c => c.Id == 1).ClaimedByMe);

        await session.ReleaseAsync(new long[] { 1 });
        Assert.False((await session.GetCamerasAsync()).Single(c => c.Id == 1).ClaimedByMe);
    }

    [Fact]
    public async Task ServerSession_SignsInAgainAfter401()
    {
        var session = new ServerSession(Config());
        await session.LoginAsync("user", "owner@example.com", "owner1234");
        Assert.Equal(3, (await session.GetCamerasAsync()).Count);

        // 서버가 다시 켜지면 예전 토큰은 401 → 저장된 비밀번호로 다시 로그인해 한 번 재시도
        NvrEnv.Stop(env.Server);
        // Storing the restarted process in env.Server lets the fixture kill this new one on
        // Dispose.
        env.Server = NvrEnv.StartServer(env.ServerPort);
        await session.HeartbeatAsync(new long[] { 1 });
        Assert.Equal(3, (await session.GetCamerasAsync()).Count);

        session.Logout();
        Assert.False(session.IsLoggedIn);
        // Logout also clears the saved encrypted password.
        Assert.Equal("", ConfigStore.Load().AuthPasswordEnc);
    }
}
