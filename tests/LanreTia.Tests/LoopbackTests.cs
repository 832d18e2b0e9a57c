/*
 * Drives LoopbackHandler directly with parsed HTTP requests and no socket, wired to an OriginTrust
 * that allows and pairs one site. /status with a challenge is expected to return the MACs of the
 * paired secrets over that challenge. /open must carry a fresh challenge and a matching MAC, and
 * each accepted open appends one entry to _opened. The remaining tests cover reading a body that
 * arrives after the head, validating open bodies, and the format rules for challenges and secrets.
 */
using System.Text;
using LanreTia.Core;
using Xunit;

namespace LanreTia.Tests;

public class LoopbackTests
{
    private const string Site = "https://app.example";
    private const string Secret = "s3cret-s3cret-s3cret-s3cret-s3cret-42";
    /// <summary>
    /// Records every OnOpen call. xUnit creates a new instance per test, so each test starts with
    /// an empty list.
    /// </summary>
    private readonly List<(LaunchRequest Request, string Origin)> _opened = [];

    /// <summary>Wired as DeskController.Start wires it.</summary>
    private LoopbackHandler Handler()
    {
        // A new temporary folder per call keeps handlers from sharing stored trust.
        var trust = new OriginTrust(Directory.CreateTempSubdirectory().FullName, PassthroughProtector.Instance);
        trust.Allow(Site);
        trust.AddPairing(Site, Secret);
        return new LoopbackHandler
        {
            TrustedOrigin = origin => trust.IsAllowed(origin),
            PairingMacs = (origin, challenge) => PairingMac.Macs(trust.Pairings(origin), origin, challenge),
            PairingValid = (origin, challenge, mac) => PairingMac.Verify(mac, trust.Pairings(origin), origin, challenge),
            OnOpen = (req, origin) => _opened.Add((req, origin)),
        };
    }

    /// <summary>
    /// Converts the head to CRLF and appends Content-Length counted in UTF-8 bytes plus the blank
    /// line. For example, body "{}" adds "Content-Length: 2".
    /// </summary>
    private static HttpRequestView Request(string head, string body = "")
        => LoopbackHttp.Parse(Encoding.UTF8.GetBytes(head.Replace("\n", "\r\n") + $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n" + body));

    private static HttpRequestView Open(string challenge, string mac, string body)
        => Request($"POST /open HTTP/1.1\nOrigin: {Site}\nX-LanreTia-Challenge: {challenge}\nX-LanreTia-Mac: {mac}\n", body);

    [Fact]
    public void Status_with_challenge_returns_the_macs_of_a_paired_origin()
    {
        var challenge = "challenge-0123456789";
        var res = Handler().Handle(Request($"GET /status?c={challenge} HTTP/1.1\nOrigin: {Site}\n"));
        Assert.Equal(200, res.Status);
        Assert.Equal(Site, res.Headers["Access-Control-Allow-Origin"]);
        var expected = PairingMac.Macs([Secret], Site, challenge).Single();
        Assert.Contains($"\"macs\":[\"{expected}\"]", Encoding.UTF8.GetString(res.Body));
    }

    [Fact]
    public void Open_with_a_valid_mac_reaches_OnOpen_once_and_refuses_replays_and_bad_macs()
    {
        var handler = Handler();
        var challenge = "fresh-challenge-0001";
        var mac = PairingMac.Macs([Secret], Site, challenge).Single();
        var body = "{\"file_url\":\"https://app.example/local-edit/files/r%C3%A9sum%C3%A9.docx\",\"token\":\"t1\"}";

        // The first use of a challenge with its MAC succeeds.
        Assert.Equal(200, handler.Handle(Open(challenge, mac, body)).Status);
        var (req, origin) = Assert.Single(_opened);
        Assert.Equal(Site, origin);
        // The filename comes from the percent-decoded last path segment: r%C3%A9sum%C3%A9.docx
        // becomes résumé.docx.
        Assert.Equal(new FileLocator(Site, "résumé.docx", new Uri("https://app.example/local-edit/files/r%C3%A9sum%C3%A9.docx"), "t1"), req.Locator);

        // Replaying the same challenge and MAC is refused, and so is the old MAC under a new
        // challenge.
        Assert.Equal(401, handler.Handle(Open(challenge, mac, body)).Status);
        Assert.Equal(401, handler.Handle(Open("another-challenge-02", mac, body)).Status);
        // A correct MAC with a body lacking file_url fails as a bad request. The final check
        // confirms that none of the refused calls reached OnOpen.
        Assert.Equal(400, handler.Handle(Open("third-challenge-0003", PairingMac.Macs([Secret], Site, "third-challenge-0003").Single(), "{\"token\":\"t1\"}")).Status);
        Assert.Single(_opened);
    }

    [Fact]
    public void Unpaired_or_unknown_origins_get_no_macs_and_cannot_open()
    {
        var handler = Handler();
        var other = handler.Handle(Request("GET /status?c=challenge-0123456789 HTTP/1.1\nOrigin: https://evil.example\n"));
        // An origin that is not allowed gets 403 with no MACs in the body.
        Assert.Equal(403, other.Status);
        Assert.DoesNotContain("macs", Encoding.UTF8.GetString(other.Body));
        var open = handler.Handle(Request("POST /open HTTP/1.1\nOrigin: https://evil.example\n", "{}"));
        Assert.Equal(403, open.Status);
        // The refusal carries no Access-Control-Allow-Origin header, so a browser keeps the
        // response from the page.
        Assert.False(open.Headers.ContainsKey("Access-Control-Allow-Origin"));
    }

    /// <summary>Hands out one chunk per Read, as a socket does when the body follows the head.</summary>
    private sealed class ChunkedStream(Queue<byte[]> chunks) : MemoryStream
    {
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Returns 0 after the last chunk, which a reader takes as end of stream.
            if (!chunks.TryDequeue(out var chunk)) return 0;
            chunk.CopyTo(buffer, offset);
            return chunk.Length;
        }
    }

    [Fact]
    public void Open_whose_body_arrives_after_its_head_is_read_whole_and_reaches_OnOpen()
    {
        var challenge = "split-challenge-0004";
        var mac = PairingMac.Macs([Secret], Site, challenge).Single();
        var body = "{\"file_url\":\"https://app.example/local-edit/files/a.txt\",\"token\":\"t1\"}";
        var head = $"POST /open HTTP/1.1\r\nOrigin: {Site}\r\nX-LanreTia-Challenge: {challenge}\r\nX-LanreTia-Mac: {mac}\r\nContent-Length: {body.Length}\r\n\r\n";
        var stream = new ChunkedStream(new([Encoding.ASCII.GetBytes(head), Encoding.ASCII.GetBytes(body)]));

        // TryReadMessage is expected to keep reading after the head until Content-Length bytes of
        // body have arrived.
        Assert.True(LoopbackHttp.TryReadMessage(stream, out var raw));
        Assert.Equal(200, Handler().Handle(LoopbackHttp.Parse(raw)).Status);
        Assert.Single(_opened);
    }

    [Theory]
    [InlineData("{\"file_url\":\"ftp://app.example/f.txt\",\"token\":\"t\"}", HelperErrorKind.InvalidFileUrl)]
    [InlineData("{\"file_url\":\"https://app.example/\",\"token\":\"t\"}", HelperErrorKind.InvalidFileUrl)]
    [InlineData("{\"file_url\":\"https://app.example/f.txt\"}", HelperErrorKind.InvalidLaunchUrl)]
    [InlineData("[1]", HelperErrorKind.InvalidLaunchUrl)]
    public void Open_body_errors_name_their_kind(string body, HelperErrorKind kind)
        => Assert.Equal(kind, Assert.Throws<HelperException>(() => LaunchRequest.ParseOpenBody(Encoding.UTF8.GetBytes(body))).Kind);

    [Fact]
    public void Open_body_filename_cannot_leave_the_session_folder()
    {
        // The escaped string is ..\..\evil.exe. Both separators are expected to be stripped so the
        // name stays inside the session folder.
        var req = LaunchRequest.ParseOpenBody("{\"file_url\":\"https://app.example/f\",\"token\":\"t\",\"filename\":\"..\\\\..\\\\evil.exe\"}"u8.ToArray());
        Assert.DoesNotContain("\\", req.Locator.Filename);
        Assert.DoesNotContain("/", req.Locator.Filename);
    }

    [Fact]
    public void Challenges_and_secrets_must_be_long_plain_tokens()
    {
        // Surrounding spaces are trimmed, and a 16-character challenge is accepted.
        Assert.Equal("abcdefghijklmnop", PairingMac.ParseChallenge(" abcdefghijklmnop "));
        Assert.Null(PairingMac.ParseChallenge("short"));
        // Quotes and angle brackets make a challenge unusable.
        Assert.Null(PairingMac.ParseChallenge("abcdefghijklmnop\"<x>"));
        // A 16-character secret is refused, while the 35-character secret in EnrollTests is
        // accepted.
        Assert.Null(PairingMac.ParseSecret("abcdefghijklmnop"));
        // A MAC that is not hex fails verification instead of throwing.
        Assert.False(PairingMac.Verify("not-hex", [Secret], Site, "abcdefghijklmnop"));
    }
}
