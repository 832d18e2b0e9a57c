/*
 * Tests enrollment without any UI. An enroll link is parsed, round-tripped through the EnrollIpc
 * encoding that a second instance sends, and stored in an OriginTrust. A fresh OriginTrust over
 * the same folder then checks what persisted. XorProtector makes stored secrets differ from their
 * plaintext, so a test can see that the trust file does not hold them. Further tests cover refused
 * links, removing sites, and the allow, prompt and deny decisions of OriginGate.
 */
using System.Text;
using LanreTia.Core;
using Xunit;

namespace LanreTia.Tests;

public class EnrollTests
{
    /// <summary>Stands in for DPAPI: a protector that really changes the bytes.</summary>
    private sealed class XorProtector : IDataProtector
    {
        /// <summary>
        /// XOR with one fixed byte undoes itself, so Unprotect just applies Protect again.
        /// </summary>
        public byte[] Protect(byte[] plaintext) => plaintext.Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(byte[] protectedBytes) => Protect(protectedBytes);
    }

    [Fact]
    public void An_enroll_link_sent_over_ipc_pairs_a_site_that_survives_a_restart()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var secret = "pairing-secret-0123456789abcdefghij";
        var link = TaskDialogs.ParseEnrollLink($"lanretia://enroll?site=https%3A%2F%2FApp.Example%3A443&s={secret}")!;
        var message = EnrollIpc.Decode(EnrollIpc.Encode(link));

        var trust = new OriginTrust(root, new XorProtector());
        trust.Allow(message.Site);
        trust.AddPairing(message.Site, PairingMac.ParseSecret(message.Secret)!);

        // Expects only protected bytes in trust.json, never the plaintext secret.
        Assert.DoesNotContain(secret, File.ReadAllText(Path.Combine(root, "trust.json")));
        var reloaded = new OriginTrust(root, new XorProtector());
        Assert.True(reloaded.IsAllowed("https://app.example"));
        // The trailing slash is expected to name the same site as the one paired above.
        Assert.Equal([secret], reloaded.Pairings("https://app.example/"));
    }

    /// <summary>
    /// Each link lacks one thing: the lanretia enroll form, a site, a secret, or a site that is a
    /// URL.
    /// </summary>
    [Theory]
    [InlineData("https://app.example/?s=x")]
    [InlineData("lanretia://enroll?s=secret")]
    [InlineData("lanretia://enroll?site=https%3A%2F%2Fapp.example")]
    [InlineData("lanretia://enroll?site=not-a-url&s=secret")]
    public void Unusable_enroll_links_are_refused(string link) => Assert.Null(TaskDialogs.ParseEnrollLink(link));

    [Fact]
    public void Removing_a_site_drops_its_pairings_and_the_prompt_setting_persists()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var trust = new OriginTrust(root, PassthroughProtector.Instance);
        trust.Allow("https://app.example");
        trust.AddPairing("https://app.example", "pairing-secret-0123456789abcdefghij");
        trust.PromptUnknownOrigins = false;
        // Removing with a differently cased host is expected to remove the site and its pairings
        // too.
        trust.Remove("https://APP.example");
        var reloaded = new OriginTrust(root, PassthroughProtector.Instance);
        Assert.False(reloaded.IsAllowed("https://app.example"));
        Assert.Empty(reloaded.Pairings("https://app.example"));
        Assert.False(reloaded.PromptUnknownOrigins);
    }

    [Fact]
    public void The_gate_allows_known_sites_prompts_for_new_ones_and_denies_when_prompting_is_off()
    {
        var trust = new OriginTrust(Directory.CreateTempSubdirectory().FullName, PassthroughProtector.Instance);
        trust.Allow("https://app.example");
        var gate = new OriginGate(trust, new LocalEditClient());
        // Port 443 is the https default, so this matches the stored site.
        Assert.IsType<SiteEvaluate.Allow>(gate.EvaluateSite("https://app.example:443"));
        Assert.Equal(new SiteEvaluate.Prompt("https://new.example"), gate.EvaluateSite("https://NEW.example"));
        // Plain http is refused as insecure even while prompting is on.
        Assert.Equal(HelperErrorKind.InsecureOrigin, Assert.Throws<HelperException>(() => gate.EvaluateSite("http://new.example")).Kind);
        trust.PromptUnknownOrigins = false;
        Assert.Equal(HelperErrorKind.OriginDenied, Assert.Throws<HelperException>(() => gate.EvaluateSite("https://new.example")).Kind);
    }
}
