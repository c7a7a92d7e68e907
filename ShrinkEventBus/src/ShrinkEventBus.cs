using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;

namespace ShrinkEventBus;

/// <summary>
/// Marks a partial class whose handlers the generator binds; <see cref="DefaultBus"/> applies to
/// handlers that name no bus.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ShrinkEventSubscriberAttribute : Attribute
{
    public string DefaultBus { get; set; } = string.Empty;
}

/// <summary>
/// Marks a handler method of a subscriber.
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
public sealed class ShrinkSubscribeAttribute : Attribute
{
    public string Bus { get; set; } = string.Empty;

    public ShrinkEventPriority Priority { get; set; } = ShrinkEventPriority.Normal;

    public int NumericPriority { get; set; }

    public bool ReceiveCanceled { get; set; }
}

public enum ShrinkEventPriority
{
    Highest,
    High,
    Normal,
    Low,
    Lowest
}

/// <summary>
/// Names a bus; a blank name is the default bus, the same key as <c>default</c>.
/// </summary>
public readonly struct ShrinkBusKey : IEquatable<ShrinkBusKey>
{
    private readonly string? name;

    private ShrinkBusKey(string name)
    {
        this.name = name;
    }

    public static ShrinkBusKey Parse(string name)
    {
        return string.IsNullOrWhiteSpace(name) ? default : new ShrinkBusKey(name);
    }

    public bool Equals(ShrinkBusKey other)
    {
        return string.Equals(name, other.name, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj)
    {
        return obj is ShrinkBusKey other && Equals(other);
    }

    public override int GetHashCode()
    {
        return name is null ? 0 : StringComparer.Ordinal.GetHashCode(name);
    }
}

/// <summary>
/// An event that a handler may cancel; later handlers see it only when they receive canceled events.
/// </summary>
public interface IShrinkCancelableEvent
{
    bool IsCanceled { get; set; }
}

/// <summary>
/// Implemented by generated code only.
/// </summary>
public interface IShrinkGeneratedSubscriber
{
    IDisposable AttachGenerated(IShrinkBusResolver resolver, ShrinkBusKey? defaultBus);
}

public interface IShrinkBusResolver
{
    ShrinkBus Resolve(ShrinkBusKey key);
}

/// <summary>
/// The subscriptions of one attached subscriber; disposing it unsubscribes them all.
/// </summary>
public sealed class ShrinkEventBinding : IDisposable
{
    private readonly List<IDisposable> subscriptions = new List<IDisposable>();

    public void Add(IDisposable subscription)
    {
        subscriptions.Add(subscription);
    }

    public void Dispose()
    {
        foreach (var subscription in subscriptions)
            subscription.Dispose();
        subscriptions.Clear();
    }
}

/// <summary>
/// What generated bindings call: each subscribes a handler on its bus, which is <c>bus</c> when it is
/// not blank, else <c>defaultBus</c>, else the default bus.
/// </summary>
public static class ShrinkGeneratedBinding
{
    public static IDisposable Subscribe<TEvent>(IShrinkBusResolver resolver, ShrinkBusKey? defaultBus, string bus, object? owner, Action<TEvent> handler, ShrinkEventPriority priority, int numericPriority, bool receiveCanceled)
    {
        return ResolveBus(resolver, defaultBus, bus).Subscribe<TEvent>(
            (e, _) =>
            {
                handler(e);
                return default;
            },
            priority,
            numericPriority,
            receiveCanceled);
    }

    public static IDisposable SubscribeAsync<TEvent>(IShrinkBusResolver resolver, ShrinkBusKey? defaultBus, string bus, object? owner, Func<TEvent, CancellationToken, ValueTask> handler, ShrinkEventPriority priority, int numericPriority, bool receiveCanceled)
    {
        return ResolveBus(resolver, defaultBus, bus).Subscribe(handler, priority, numericPriority, receiveCanceled);
    }

    public static IDisposable SubscribeAsync<TEvent>(IShrinkBusResolver resolver, ShrinkBusKey? defaultBus, string bus, object? owner, Func<TEvent, CancellationToken, UniTask> handler, ShrinkEventPriority priority, int numericPriority, bool receiveCanceled)
    {
        return ResolveBus(resolver, defaultBus, bus).Subscribe<TEvent>(
            async (e, cancellationToken) => await handler(e, cancellationToken),
            priority,
            numericPriority,
            receiveCanceled);
    }

    public static IDisposable SubscribeAsyncLegacy<TEvent>(IShrinkBusResolver resolver, ShrinkBusKey? defaultBus, string bus, object? owner, Func<TEvent, UniTask> handler, ShrinkEventPriority priority, int numericPriority, bool receiveCanceled)
    {
        return ResolveBus(resolver, defaultBus, bus).Subscribe<TEvent>(
            async (e, _) => await handler(e),
            priority,
            numericPriority,
            receiveCanceled);
    }

    private static ShrinkBus ResolveBus(IShrinkBusResolver resolver, ShrinkBusKey? defaultBus, string bus)
    {
        return resolver.Resolve(string.IsNullOrWhiteSpace(bus) ? defaultBus ?? default : ShrinkBusKey.Parse(bus));
    }
}

/// <summary>
/// Bindings of static subscribers, registered by generated module initializers and run by each
/// <see cref="ShrinkBusResolver"/> when it first resolves their bus.
/// </summary>
public static class ShrinkStaticBindingRegistry
{
    private static readonly List<(ShrinkBusKey Bus, Func<IShrinkBusResolver, IDisposable> Bind)> Bindings =
        new List<(ShrinkBusKey Bus, Func<IShrinkBusResolver, IDisposable> Bind)>();

    public static void Register(ShrinkBusKey bus, Func<IShrinkBusResolver, IDisposable> bind)
    {
        lock (Bindings)
            Bindings.Add((bus, bind));
    }

    internal static List<Func<IShrinkBusResolver, IDisposable>> For(ShrinkBusKey bus)
    {
        lock (Bindings)
            return Bindings.FindAll(binding => binding.Bus.Equals(bus)).ConvertAll(binding => binding.Bind);
    }
}

/// <summary>
/// Makes one <see cref="ShrinkBus"/> per key on first use and binds the static subscribers registered
/// for that key.
/// </summary>
public sealed class ShrinkBusResolver : IShrinkBusResolver
{
    private readonly Dictionary<ShrinkBusKey, ShrinkBus> buses = new Dictionary<ShrinkBusKey, ShrinkBus>();

    public ShrinkBus Resolve(ShrinkBusKey key)
    {
        lock (buses)
        {
            if (buses.TryGetValue(key, out var bus))
                return bus;
            bus = new ShrinkBus();
            buses.Add(key, bus);
            foreach (var bind in ShrinkStaticBindingRegistry.For(key))
                bind(this);
            return bus;
        }
    }

    /// <summary>
    /// Binds the handlers of a generated subscriber; <paramref name="defaultBus"/> applies to those
    /// whose handler and class name no bus. Disposing the result unsubscribes them.
    /// </summary>
    public IDisposable Attach(object subscriber, ShrinkBusKey? defaultBus = null)
    {
        return ((IShrinkGeneratedSubscriber)subscriber).AttachGenerated(this, defaultBus);
    }
}

/// <summary>
/// Delivers events to the handlers subscribed for their type, by priority, then numeric priority
/// (higher first), then subscription order.
/// </summary>
public sealed class ShrinkBus
{
    private readonly Dictionary<Type, List<Subscription>> subscriptions = new Dictionary<Type, List<Subscription>>();

    public async ValueTask PublishAsync<TEvent>(TEvent e, CancellationToken cancellationToken = default)
    {
        Subscription[] snapshot;
        lock (subscriptions)
        {
            if (!subscriptions.TryGetValue(typeof(TEvent), out var list))
                return;
            snapshot = list.ToArray();
        }

        foreach (var subscription in snapshot)
        {
            if (e is IShrinkCancelableEvent { IsCanceled: true } && !subscription.ReceiveCanceled)
                continue;
            await ((Func<TEvent, CancellationToken, ValueTask>)subscription.Handler)(e, cancellationToken);
        }
    }

    internal IDisposable Subscribe<TEvent>(Func<TEvent, CancellationToken, ValueTask> handler, ShrinkEventPriority priority, int numericPriority, bool receiveCanceled)
    {
        lock (subscriptions)
        {
            if (!subscriptions.TryGetValue(typeof(TEvent), out var list))
                subscriptions.Add(typeof(TEvent), list = new List<Subscription>());
            var subscription = new Subscription(this, list, handler, priority, numericPriority, receiveCanceled);
            var index = list.FindIndex(item => item.Priority > priority || item.Priority == priority && item.NumericPriority < numericPriority);
            list.Insert(index < 0 ? list.Count : index, subscription);
            return subscription;
        }
    }

    private sealed class Subscription(ShrinkBus bus, List<Subscription> list, Delegate handler, ShrinkEventPriority priority, int numericPriority, bool receiveCanceled) : IDisposable
    {
        public Delegate Handler { get; } = handler;
        public ShrinkEventPriority Priority { get; } = priority;
        public int NumericPriority { get; } = numericPriority;
        public bool ReceiveCanceled { get; } = receiveCanceled;

        public void Dispose()
        {
            lock (bus.subscriptions)
                list.Remove(this);
        }
    }
}
