// Stand-in for the IL2CPP interop types (Il2CppSystem, Il2CppInterop, Il2CppCysharp): plain .NET
// delegates, arrays and an already finished task.
namespace Il2CppSystem
{
    public delegate void Action();

    public sealed class Nullable<T>(T value)
    {
        public T value = value;
        public bool hasValue = true;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T>(T[] items) where T : unmanaged
    {
        internal T[] Items { get; } = items;
        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }
}

namespace Il2CppCysharp.Threading.Tasks
{
    // The stand-ins' spawns answer at once, so a task holds its result from the start.
    public readonly struct UniTask<T>(T result)
    {
        public Awaiter GetAwaiter() => new(result);

        public readonly struct Awaiter(T result)
        {
            public void OnCompleted(Il2CppSystem.Action continuation) => continuation();
            public T GetResult() => result;
        }
    }
}
