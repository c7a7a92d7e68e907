/*
 * Tests ShrinkModLoader against a prebuilt fixture file, against the two mods declared here, and
 * against small failing mod sources compiled in memory. RecordingMod logs each stage call under
 * the concrete type name into one static list, which the stage-order test compares with the full
 * expected sequence.
 */
using System.Reflection;
using ShrinkModFramework;
using Xunit;

namespace Tests;

/// <summary>
/// Abstract, so the loader skips it while finding its sealed subclasses.
/// </summary>
public abstract class RecordingMod : IShrinkMod
{
    public static readonly List<string> Calls = new();

    public void OnConstruct(ShrinkModContext context) => Calls.Add(GetType().Name + ".OnConstruct");

    public void OnRegisterContent(ShrinkModContext context) => Calls.Add(GetType().Name + ".OnRegisterContent");

    public void OnInitialize(ShrinkModContext context) => Calls.Add(GetType().Name + ".OnInitialize");

    public void OnReady(ShrinkModContext context) => Calls.Add(GetType().Name + ".OnReady");
}

/// <summary>
/// Needs base 2.0 or later; the base below is 2.1.0, so the check passes.
/// </summary>
[ShrinkMod("test.dependent", "Dependent", "1.0.0")]
[ShrinkModDependency("test.base", minVersion: "2.0")]
public sealed class DependentMod : RecordingMod
{
}

/// <summary>
/// Declared after its dependent, yet the dependency walk loads it first.
/// </summary>
[ShrinkMod("test.base", "Base", "2.1.0")]
public sealed class BaseMod : RecordingMod
{
}

public sealed class ModLoaderTests
{
    [Fact]
    public void LoadsTheExternalFixtureFileWithProviderBeforeConsumer()
    {
        var mods = ShrinkModLoader.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ExternalFixture.dll")));
        Assert.Equal(new[] { "ExternalProviderMod", "ExternalConsumerMod" }, mods.Select(mod => mod.GetType().Name));
    }

    [Fact]
    public void RunsEachStageForEveryModInDependencyOrderBeforeTheNextStage()
    {
        // Expects eight entries: each stage for BaseMod then DependentMod, before the next stage.
        ShrinkModLoader.Load(typeof(ModLoaderTests).Assembly);
        var stages = new[] { "OnConstruct", "OnRegisterContent", "OnInitialize", "OnReady" };
        Assert.Equal(stages.SelectMany(stage => new[] { "BaseMod." + stage, "DependentMod." + stage }), RecordingMod.Calls);
    }

    /// <summary>
    /// Trace: "missing" is not discovered; b at 1.5 is below 2.0; a depends on b and b on a, a
    /// cycle.
    /// </summary>
    [Theory]
    [InlineData("[ShrinkModDependency(\"missing\")] public sealed class A : Mod { }", "'missing'")]
    [InlineData("[ShrinkModDependency(\"b\", \"2.0\")] public sealed class A : Mod { } [ShrinkMod(\"b\", \"B\", \"1.5\")] public sealed class B : Mod { }", "'b' 2.0")]
    [InlineData("[ShrinkModDependency(\"b\")] public sealed class A : Mod { } [ShrinkMod(\"b\", \"B\", \"1.0\")] [ShrinkModDependency(\"a\")] public sealed class B : Mod { }", "cycle")]
    public void RefusesAMissingTooOldOrCyclicDependency(string mods, string expected)
    {
        // The prefix ends with the ShrinkMod attribute for a, which attaches to the class A that
        // each case's text declares first.
        var source = "using ShrinkModFramework; public abstract class Mod : IShrinkMod { public void OnConstruct(ShrinkModContext c) { } "
            + "public void OnRegisterContent(ShrinkModContext c) { } public void OnInitialize(ShrinkModContext c) { } "
            + "public void OnReady(ShrinkModContext c) { } } [ShrinkMod(\"a\", \"A\", \"1.0\")] " + mods;
        using var image = new MemoryStream();
        // Asserting the emit first makes a broken source fail here rather than as a confusing load
        // error.
        Assert.True(EventBusTests.Compilation(source, typeof(IShrinkMod).Assembly).Emit(image).Success);
        // The emitted image is loaded from bytes, so no file is written.
        var error = Assert.Throws<InvalidOperationException>(() => ShrinkModLoader.Load(Assembly.Load(image.ToArray())));
        Assert.Contains(expected, error.Message);
    }
}
