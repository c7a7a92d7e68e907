// Stand-in for the UniTask library, which no reachable registry serves: only the members this project calls.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks;

/// <summary>
/// An awaitable unit of work carried by a <see cref="Task"/>; the default value is already complete.
/// </summary>
public readonly struct UniTask
{
    private readonly Task? task;

    public UniTask(Task task)
    {
        this.task = task;
    }

    public static UniTask CompletedTask => default;

    public TaskAwaiter GetAwaiter()
    {
        return (task ?? Task.CompletedTask).GetAwaiter();
    }
}
