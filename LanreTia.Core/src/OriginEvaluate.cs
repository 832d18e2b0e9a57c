namespace LanreTia.Core;

/// <summary>Outcome of evaluating a locator's origin.</summary>
public abstract record OriginEvaluate
{
    /// <summary>The origin is already allowed.</summary>
    public sealed record Allow(FileLocator Locator) : OriginEvaluate;

    /// <summary>The origin is unknown and the user must be asked.</summary>
    public sealed record Prompt(FileLocator Locator, string Site) : OriginEvaluate;
}
