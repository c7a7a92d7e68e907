/*
 * Tests the event bus through the four handler shapes, priority and cancellation rules, bus
 * routing, unsubscription and static binding, and runs ShrinkEventBusGenerator on compilations
 * built in memory to check its diagnostics and output. The subscriber classes at the top are
 * partial classes that ShrinkBusResolver.Attach casts to IShrinkGeneratedSubscriber, so their
 * binding comes from generated code. Each test makes its own resolver, so its buses start empty,
 * and instance subscribers record into a list the test passes in. Compilation is also used by the
 * mod loader tests to build mod sources.
 */
using System.Reflection;
using Cysharp.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using ShrinkEventBus;
using ShrinkEventBus.Generator;
using Xunit;

namespace Tests;

/// <summary>
/// Cancelable, so a test can publish an event that is already canceled.
/// </summary>
public sealed record Ping(string Text) : IShrinkCancelableEvent
{
    public bool IsCanceled { get; set; }
}

[ShrinkEventSubscriber(DefaultBus = "main")]
public sealed partial class Shapes(List<string> calls)
{
    /// <summary>
    /// On "main" the order is Legacy (Highest), Token (Normal, 5), Value (Normal, 1), then this Low
    /// handler.
    /// </summary>
    [ShrinkSubscribe(Priority = ShrinkEventPriority.Low)]
    public void Void(Ping ping) => calls.Add("void");

    /// <summary>
    /// The only handler here that still runs for a canceled event.
    /// </summary>
    [ShrinkSubscribe(NumericPriority = 1, ReceiveCanceled = true)]
    public ValueTask Value(Ping ping, CancellationToken cancellationToken)
    {
        calls.Add("value");
        return default;
    }

    [ShrinkSubscribe(NumericPriority = 5)]
    public UniTask Token(Ping ping, CancellationToken cancellationToken)
    {
        calls.Add("token");
        return new UniTask(Task.Delay(1, cancellationToken));
    }

    [ShrinkSubscribe(Priority = ShrinkEventPriority.Highest)]
    public UniTask Legacy(Ping ping)
    {
        calls.Add("legacy");
        return UniTask.CompletedTask;
    }

    /// <summary>
    /// Naming a bus overrides the class default, so this one never hears events on "main".
    /// </summary>
    [ShrinkSubscribe(Bus = "side")]
    public void Side(Ping ping) => calls.Add("side");
}

[ShrinkEventSubscriber]
public sealed partial class Routed(List<string> calls)
{
    /// <summary>
    /// Neither this handler nor its class names a bus, so the default passed to Attach applies, or
    /// the default bus without one.
    /// </summary>
    [ShrinkSubscribe]
    public void Plain(Ping ping) => calls.Add("plain");
}

[ShrinkEventSubscriber(DefaultBus = "main")]
public sealed partial class Generic<T>(List<string> calls)
{
    [ShrinkSubscribe]
    public void Handle(Ping ping) => calls.Add(typeof(T).Name);
}

[ShrinkEventSubscriber(DefaultBus = "static")]
public static partial class StaticHandlers
{
    /// <summary>
    /// Static, so it outlives each test; the exact single-entry assertion relies on only one test
    /// publishing on "static".
    /// </summary>
    public static readonly List<string> Calls = new();

    [ShrinkSubscribe]
    public static void Handle(Ping ping) => Calls.Add(ping.Text);
}

public sealed class EventBusTests
{
    /// <summary>
    /// Same key as the DefaultBus "main" of Shapes and Generic.
    /// </summary>
    private static readonly ShrinkBusKey Main = ShrinkBusKey.Parse("main");

    [Fact]
    public async Task InstanceSubscriberGetsEventsThroughAllFourShapesInPriorityOrder()
    {
        var calls = new List<string>();
        var resolver = new ShrinkBusResolver();
        resolver.Attach(new Shapes(calls));
        await resolver.Resolve(Main).PublishAsync(new Ping("a"));
        // Highest sorts first, and within Normal the higher numeric priority 5 runs before 1.
        Assert.Equal(new[] { "legacy", "token", "value", "void" }, calls);
    }

    [Fact]
    public async Task GenericSubscriberGetsEvents()
    {
        var calls = new List<string>();
        var resolver = new ShrinkBusResolver();
        resolver.Attach(new Generic<int>(calls));
        await resolver.Resolve(Main).PublishAsync(new Ping("a"));
        Assert.Equal(new[] { "Int32" }, calls);
    }

    [Fact]
    public async Task CanceledEventReachesOnlyReceiveCanceledHandlers()
    {
        var calls = new List<string>();
        var resolver = new ShrinkBusResolver();
        resolver.Attach(new Shapes(calls));
        // The event is canceled before publishing, so even the Highest handler is skipped.
        await resolver.Resolve(Main).PublishAsync(new Ping("a") { IsCanceled = true });
        Assert.Equal(new[] { "value" }, calls);
    }

    [Fact]
    public async Task HandlerBusOverridesDefaultBusAndAttachDefaultAppliesWhenNeitherNamesOne()
    {
        var calls = new List<string>();
        var resolver = new ShrinkBusResolver();
        var attach = ShrinkBusKey.Parse("attach");
        resolver.Attach(new Shapes(calls), attach);
        resolver.Attach(new Routed(calls), attach);
        // "side" gets Side; "attach" gets only Plain, because Shapes names "main" as its own
        // default; the default bus gets nothing.
        await resolver.Resolve(ShrinkBusKey.Parse("side")).PublishAsync(new Ping("a"));
        await resolver.Resolve(attach).PublishAsync(new Ping("a"));
        await resolver.Resolve(default).PublishAsync(new Ping("a"));
        Assert.Equal(new[] { "side", "plain" }, calls);
    }

    [Fact]
    public async Task DisposingTheBindingStopsDelivery()
    {
        var calls = new List<string>();
        var resolver = new ShrinkBusResolver();
        // Disposing straight after attaching leaves the bus with no handlers.
        resolver.Attach(new Shapes(calls)).Dispose();
        await resolver.Resolve(Main).PublishAsync(new Ping("a"));
        Assert.Empty(calls);
    }

    [Fact]
    public async Task AHandlerMayUnsubscribeDuringAPublish()
    {
        var calls = new List<string>();
        var resolver = new ShrinkBusResolver();
        IDisposable? self = null;
        // Subscribed first, so it runs ahead of Legacy at equal priority and removes itself
        // mid-publish; PublishAsync loops over a snapshot, so all four Shapes handlers on "main"
        // still run.
        self = ShrinkGeneratedBinding.Subscribe<Ping>(resolver, Main, "", null, _ => self!.Dispose(), ShrinkEventPriority.Highest, 0, false);
        resolver.Attach(new Shapes(calls));
        await resolver.Resolve(Main).PublishAsync(new Ping("a"));
        Assert.Equal(4, calls.Count);
    }

    [Fact]
    public async Task StaticSubscriberIsBoundWhenAResolverResolvesItsBus()
    {
        // The first resolve of "static" on this resolver runs the bind registered for that key,
        // subscribing StaticHandlers.Handle before the publish.
        await new ShrinkBusResolver().Resolve(ShrinkBusKey.Parse("static")).PublishAsync(new Ping("static"));
        Assert.Equal(new[] { "static" }, StaticHandlers.Calls);
    }

    [Fact]
    public void GeneratorReportsNonPartialUnsupportedAndNestedSubscribers()
    {
        // A non-partial subscriber, a handler returning int and a nested subscriber should each
        // give one diagnostic.
        var result = Run(Compilation(
            """
            using ShrinkEventBus;
            [ShrinkEventSubscriber] public class Whole { }
            [ShrinkEventSubscriber] public partial class Odd { [ShrinkSubscribe] public int Handle(Ping ping) => 0; }
            public class Outer { [ShrinkEventSubscriber] public partial class Inner { } }
            public class Ping { }
            """,
            typeof(ShrinkBus).Assembly));
        // Sorting the ids makes the check independent of the order the generator reports them.
        Assert.Equal(
            new[] { "SHRINKEVENT001", "SHRINKEVENT002", "SHRINKEVENT003" },
            result.Diagnostics.Select(diagnostic => diagnostic.Id).Order());
    }

    [Fact]
    public void GeneratorAddsModuleInitializerAttributeOnlyToACompilationThatLacksIt()
    {
        // A compilation with no references lacks ModuleInitializerAttribute, so one tree is
        // generated; one built with the platform references already has it, so none is.
        Assert.Single(Run(CSharpCompilation.Create("lacking")).GeneratedTrees);
        Assert.Empty(Run(Compilation(string.Empty)).GeneratedTrees);
    }

    internal static CSharpCompilation Compilation(string source, params Assembly[] assemblies)
    {
        // The host lists its framework assembly paths under this key, separated by the platform
        // path separator; referencing all of them gives the compilation the runtime library.
        var platform = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator);
        // A fresh name per call keeps images that ModLoaderTests loads into one process from
        // sharing an assembly name.
        return CSharpCompilation.Create(
            "m" + Guid.NewGuid().ToString("N"),
            new[] { CSharpSyntaxTree.ParseText(source) },
            platform.Concat(assemblies.Select(assembly => assembly.Location)).Distinct()
                .Select(path => MetadataReference.CreateFromFile(path)),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
    }

    private static GeneratorDriverRunResult Run(Compilation compilation)
    {
        // The run result exposes both Diagnostics and GeneratedTrees, which the generator tests
        // inspect.
        return CSharpGeneratorDriver.Create(new ShrinkEventBusGenerator()).RunGenerators(compilation).GetRunResult();
    }
}
