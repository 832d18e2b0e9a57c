/*
 * Result of checking a page's origin: either a shared allow value that carries no data, or a
 * prompt carrying the normalized origin to ask about.
 */
namespace LanreTia.Core;

/// <summary>Outcome of evaluating a page's origin claim.</summary>
public abstract record SiteEvaluate
{
    /// <summary>The origin is already allowed.</summary>
    public sealed record Allow : SiteEvaluate
    {
        public static readonly Allow Instance = new();
    }

    /// <summary>The origin is unknown and the user must be asked.</summary>
    public sealed record Prompt(string Site) : SiteEvaluate;
}
