/*
 * Decides whether an origin may be used, starting from either a page's claim or a locator whose
 * signed configuration is fetched and verified first. Both paths normalize the origin and require
 * HTTPS, or HTTP on loopback. The origin is then allowed if the trust store lists it, turned into
 * a prompt if unknown origins may be prompted, and otherwise rejected with OriginDenied.
 */
namespace LanreTia.Core;

/// <summary>
/// Consent-gated onboarding: the single place that decides what to do when a secure page or a
/// registered locator references an origin. An origin is allowed when it is in the allowlist,
/// otherwise prompted for when unknown origins may be prompted, otherwise denied.
/// </summary>
public sealed class OriginGate
{
    public OriginTrust Trust { get; }
    public LocalEditClient Client { get; }
    public Func<DateTimeOffset> Now { get; }

    public OriginGate(OriginTrust trust, LocalEditClient client, Func<DateTimeOffset>? now = null)
    {
        Trust = trust;
        Client = client;
        // Defaults to the current UTC time. A supplied clock sets the time that is passed to
        // signature verification.
        Now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Evaluate a page's origin claim. The origin string must be valid and secure.
    /// </summary>
    public SiteEvaluate EvaluateSite(string raw)
    {
        var normalized = OriginNorm.Parse(raw) ?? throw HelperException.OriginDenied(raw);
        OriginNorm.RequireSecure(normalized);
        if (Trust.IsAllowed(normalized)) return SiteEvaluate.Allow.Instance;
        if (Trust.PromptUnknownOrigins) return new SiteEvaluate.Prompt(normalized);
        throw HelperException.OriginDenied(normalized);
    }

    /// <summary>
    /// Verify and evaluate a locator. The locator's origin config is fetched and its signature
    /// verified. <paramref name="askingOrigin"/> is the page origin trying to use it; when present,
    /// its host must match the locator's own host, and it is the origin checked against the allowlist.
    /// </summary>
    public async Task<OriginEvaluate> Evaluate(
        FileLocator locator, string? askingOrigin = null, CancellationToken ct = default)
    {
        // This check runs before the fetch, so a config is only requested from an HTTPS or
        // loopback origin.
        OriginNorm.RequireSecure(locator.Origin);
        var config = await Client.FetchOriginConfig(locator.Origin, ct).ConfigureAwait(false);
        ConfigSignature.Verify(config, locator.Origin, Now());

        string effective;
        if (askingOrigin is not null)
        {
            var asking = OriginNorm.Parse(askingOrigin) ?? throw HelperException.OriginDenied(askingOrigin);
            OriginNorm.RequireSecure(asking);
            if (!OriginNorm.SameHost(asking, locator.Origin)) throw HelperException.OriginDenied(asking);
            effective = asking;
        }
        else
        {
            effective = locator.Origin;
        }

        OriginNorm.RequireSecure(effective);
        if (Trust.IsAllowed(effective)) return new OriginEvaluate.Allow(locator);
        if (Trust.PromptUnknownOrigins) return new OriginEvaluate.Prompt(locator, effective);
        throw HelperException.OriginDenied(effective);
    }
}
