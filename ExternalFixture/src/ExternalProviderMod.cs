/*
 * Declares a mod through the ShrinkMod attribute and implements each IShrinkMod lifecycle hook as
 * an empty method, so it adds no content or behaviour.
 */
using ShrinkModFramework;

namespace ExternalFixture;

[ShrinkMod("external.provider", "External Provider", "1.0.0")]
public sealed class ExternalProviderMod : IShrinkMod
{
    /// <summary>
    /// Every hook receives the context but leaves it unused.
    /// </summary>
    public void OnConstruct(ShrinkModContext context)
    {
    }

    public void OnRegisterContent(ShrinkModContext context)
    {
    }

    public void OnInitialize(ShrinkModContext context)
    {
    }

    public void OnReady(ShrinkModContext context)
    {
    }
}
