/*
 * Attaches a Greeter and publishes two messages on the "chat" bus, then loads mods from the
 * assembly paths given as arguments, or a fixture file beside the program, and prints each mod's
 * identity.
 */
using System.Reflection;
using Cysharp.Threading.Tasks;
using ShrinkEventBus;
using ShrinkModFramework;

var resolver = new ShrinkBusResolver();
// Disposing the binding when the block ends unsubscribes all Greeter handlers.
using (resolver.Attach(new Greeter()))
{
    var bus = resolver.Resolve(ShrinkBusKey.Parse("chat"));
    // Order is Filter, Echo, Greet, Log; for "hello" all four print.
    await bus.PublishAsync(new Message("hello"));
    // Filter cancels "spam", so Echo and Greet are skipped and only Log prints, with canceled:
    // True.
    await bus.PublishAsync(new Message("spam"));
}

var paths = args.Length > 0 ? args : new[] { Path.Combine(AppContext.BaseDirectory, "ExternalFixture.dll") };
try
{
    // Only InvalidOperationException from dependency checks is caught; a file that fails to load
    // still throws.
    foreach (var mod in ShrinkModLoader.Load(paths.Select(Assembly.LoadFrom).ToArray()))
    {
        var info = mod.GetType().GetCustomAttribute<ShrinkModAttribute>()!;
        Console.WriteLine($"mod {info.Id}: {info.Name} {info.Version}");
    }
}
catch (InvalidOperationException exception)
{
    Console.WriteLine(exception.Message);
}

public sealed record Message(string Text) : IShrinkCancelableEvent
{
    public bool IsCanceled { get; set; }
}

[ShrinkEventSubscriber(DefaultBus = "chat")]
public sealed partial class Greeter
{
    [ShrinkSubscribe(Priority = ShrinkEventPriority.Low, ReceiveCanceled = true)]
    public void Log(Message message)
    {
        Console.WriteLine($"Log (Low, receives canceled): {message.Text}, canceled: {message.IsCanceled}");
    }

    [ShrinkSubscribe]
    public UniTask Greet(Message message)
    {
        Console.WriteLine($"Greet (Normal): {message.Text}");
        return UniTask.CompletedTask;
    }

    [ShrinkSubscribe(NumericPriority = 10)]
    public UniTask Echo(Message message, CancellationToken cancellationToken)
    {
        Console.WriteLine($"Echo (Normal, 10): {message.Text}");
        // PublishAsync awaits each handler before the next, so Greet waits out this delay.
        return new UniTask(Task.Delay(10, cancellationToken));
    }

    [ShrinkSubscribe(Priority = ShrinkEventPriority.Highest)]
    public ValueTask Filter(Message message, CancellationToken cancellationToken)
    {
        // Writing the flag for every message also clears it for text other than "spam".
        message.IsCanceled = message.Text == "spam";
        Console.WriteLine($"Filter (Highest): {message.Text}");
        return default;
    }
}
