/*
 * Runs SessionEngine end to end against a live LocalEditStub on loopback. Its SessionStore sits in
 * a temporary folder shared by every engine a test creates, so a second Engine() acts like a
 * restart. Tickets map to users in the stub, so removing one mid-test simulates an expired ticket.
 * The scenarios cover launch, upload and close; expiry and recovery; a retry after the editor
 * closed; lost and foreign locks; heartbeat and quit cleanup; and the origin check.
 */
using System.Net;
using System.Net.Sockets;
using LanreTia.Core;
using LocalEditServer;
using Xunit;

namespace LanreTia.Tests;

public sealed class SessionEngineTests : IDisposable
{
    private readonly LocalEditStub _stub;
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private readonly LocalEditClient _client = new();

    public SessionEngineTests()
    {
        // Binding port 0 lets the OS choose a free port, which is released again for the stub to
        // take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _stub = new LocalEditStub(port);
        // Each test gets a new stub holding "v1" at version 1 and two tickets for different users.
        _stub.Files["report.txt"] = new LocalEditStub.StoredFile { Content = "v1"u8.ToArray() };
        _stub.Tickets["alice-ticket"] = "alice";
        _stub.Tickets["bob-ticket"] = "bob";
        _stub.Start();
    }

    public void Dispose() => _stub.Dispose();

    /// <summary>
    /// Every engine shares _root, so a later one sees the sessions saved by an earlier one.
    /// </summary>
    private SessionEngine Engine() => new(new SessionStore(_root), _client);

    private LaunchRequest Launch(string token = "alice-ticket")
        => new(new FileLocator(_stub.BaseUrl, "report.txt", _stub.FileUrl("report.txt"), token));

    /// <summary>
    /// Launches, writes the local copy, uploads it, and returns the snapshot as stored after the
    /// upload.
    /// </summary>
    private async Task<SessionSnapshot> Edited(SessionEngine engine, string text)
    {
        var snap = await engine.HandleLaunch(Launch());
        await File.WriteAllTextAsync(snap.FilePath, text);
        await engine.MaybePut(snap.State.SessionId);
        return (await engine.Get(snap.State.SessionId))!;
    }

    [Fact]
    public async Task Launch_edit_upload_and_close_hands_the_file_back()
    {
        var engine = Engine();
        var snap = await engine.HandleLaunch(Launch());
        Assert.Equal("v1", await File.ReadAllTextAsync(snap.FilePath));
        Assert.Equal(1, await engine.OpenCount());

        await File.WriteAllTextAsync(snap.FilePath, "v2");
        await engine.MaybePut(snap.State.SessionId);
        Assert.Equal("v2"u8.ToArray(), _stub.Files["report.txt"].Content);
        Assert.NotNull((await engine.Get(snap.State.SessionId))!.State.LastUploadedAt);

        // A closed editor with nothing pending is expected to return the filename. After that the
        // lock is gone, so bob can take it.
        Assert.Equal("report.txt", await engine.EditorClosed(snap.State.SessionId));
        Assert.Equal(0, await engine.OpenCount());
        var bob = await _client.Lock(_stub.FileUrl("report.txt"), "bob-ticket");
        Assert.Equal("bob", bob.Owner);
    }

    [Fact]
    public async Task An_expired_ticket_leaves_the_session_needing_a_ticket_and_a_relaunch_rebinds_it()
    {
        var engine = Engine();
        // With the ticket gone, the launch itself fails as Unauthorized.
        _stub.Tickets.Remove("alice-ticket");
        Assert.Equal(HelperErrorKind.Unauthorized, (await Assert.ThrowsAsync<HelperException>(() => engine.HandleLaunch(Launch()))).Kind);
        _stub.Tickets["alice-ticket"] = "alice";

        var snap = await engine.HandleLaunch(Launch());
        // The ticket expires after the launch, so the upload fails and the edit stays only in the
        // local copy.
        _stub.Tickets.Remove("alice-ticket");
        await File.WriteAllTextAsync(snap.FilePath, "offline edit");
        await engine.MaybePut(snap.State.SessionId);
        var state = (await engine.Get(snap.State.SessionId))!.State;
        Assert.Equal(SessionStatus.NeedsTicket, state.Status);
        Assert.True(state.Dirty && state.NeedsRecovery);
        Assert.Equal(HelperErrorKind.Unauthorized, (await Assert.ThrowsAsync<HelperException>(() => engine.RetryUpload(snap.State.SessionId))).Kind);

        // After a restart the session is still there, and a new ticket uploads the kept local copy.
        _stub.Tickets["alice-ticket-2"] = "alice";
        // A new engine over the same folder stands in for a restart and still counts one session
        // needing recovery.
        var restarted = Engine();
        Assert.Equal(1, await restarted.RecoveryCount());
        // Relaunching with a new ticket is expected to upload the kept copy and clear the recovery
        // flag.
        var again = await restarted.HandleLaunch(Launch("alice-ticket-2"));
        Assert.Equal("offline edit"u8.ToArray(), _stub.Files["report.txt"].Content);
        Assert.False(again.State.NeedsRecovery);
    }

    [Fact]
    public async Task A_retry_that_succeeds_after_the_editor_closed_unlocks_and_finishes()
    {
        var engine = Engine();
        var snap = await engine.HandleLaunch(Launch());
        _stub.Tickets.Remove("alice-ticket");
        await File.WriteAllTextAsync(snap.FilePath, "v2");
        await engine.MaybePut(snap.State.SessionId);
        // Null means the close could not finish with an upload still pending, and the server lock
        // stays held.
        Assert.Null(await engine.EditorClosed(snap.State.SessionId));
        Assert.NotNull(_stub.Files["report.txt"].LockId);

        _stub.Tickets["alice-ticket"] = "alice";
        // Once the ticket is valid again, the retry uploads, unlocks, and drops the stored lock id
        // and token.
        await engine.RetryUpload(snap.State.SessionId);
        Assert.Equal("v2"u8.ToArray(), _stub.Files["report.txt"].Content);
        Assert.Null(_stub.Files["report.txt"].LockId);
        var state = (await engine.Get(snap.State.SessionId))!.State;
        Assert.Equal((SessionStatus.Uploaded, null, null), (state.Status, state.LockId, state.Token));
    }

    [Fact]
    public async Task A_lost_lock_is_a_conflict_and_a_lock_held_by_another_is_refused()
    {
        var engine = Engine();
        var snap = await engine.HandleLaunch(Launch());
        // Unlocking behind the engine's back makes its next upload fail for lack of the lock,
        // which should leave the session in Conflict.
        await _client.Unlock(_stub.FileUrl("report.txt"), "alice-ticket", snap.State.LockId!);
        await File.WriteAllTextAsync(snap.FilePath, "late");
        await engine.MaybePut(snap.State.SessionId);
        Assert.Equal(SessionStatus.Conflict, (await engine.Get(snap.State.SessionId))!.State.Status);
        Assert.Null(await engine.EditorClosed(snap.State.SessionId));

        // Discard removes the session. Bob then locks the file, so a new launch is expected to
        // fail as Locked, naming bob as owner.
        await engine.Discard(snap.State.SessionId);
        Assert.Empty(await engine.All());
        await _client.Lock(_stub.FileUrl("report.txt"), "bob-ticket");
        var locked = await Assert.ThrowsAsync<HelperException>(() => engine.HandleLaunch(Launch()));
        Assert.Equal((HelperErrorKind.Locked, "bob"), (locked.Kind, locked.Owner));
    }

    [Fact]
    public async Task Heartbeat_keeps_the_lock_and_quit_drops_only_finished_sessions()
    {
        var engine = Engine();
        var snap = await Edited(engine, "v2");
        // The heartbeat refreshes the lock, and the session stays Open.
        await engine.Heartbeat();
        Assert.Equal(SessionStatus.Open, (await engine.Get(snap.State.SessionId))!.State.Status);
        // Quitting keeps a session whose editor is still open and removes it only after
        // EditorClosed, deleting its folder too.
        await engine.QuitCleanup();
        Assert.Single(await engine.All());
        await engine.EditorClosed(snap.State.SessionId);
        await engine.QuitCleanup();
        Assert.Empty(await engine.All());
        Assert.False(Directory.Exists(snap.Directory));
    }

    [Fact]
    public async Task The_origin_check_refuses_the_unsigned_stand_in()
    {
        var trust = new OriginTrust(_root, PassthroughProtector.Instance);
        var gate = new OriginGate(trust, _client);
        // The stub returns an empty signature, so the origin check is expected to fail as
        // UnsignedConfig.
        var e = await Assert.ThrowsAsync<HelperException>(() => gate.Evaluate(Launch().Locator));
        Assert.Equal(HelperErrorKind.UnsignedConfig, e.Kind);
    }
}
