// Stand-in for MelonLoader, the mod loader: the mod base class with a real Harmony instance, the
// attributes a loader finds a mod by, a console logger and the UserData folder.
using HarmonyLib;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
    {
        public Type SystemType { get; } = type;
        public string Name { get; } = name;
        public string Version { get; } = version;
        public string Author { get; } = author;
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute(string developer, string name) : Attribute
    {
        public string Developer { get; } = developer;
        public string Name { get; } = name;
    }

    public sealed class MelonLogger(string name)
    {
        public void Warning(string message) => Console.WriteLine($"[{name}] Warning: {message}");
    }

    public abstract class MelonMod
    {
        protected MelonMod()
        {
            HarmonyInstance = new Harmony(GetType().FullName);
            LoggerInstance = new MelonLogger(GetType().Name);
        }

        public Harmony HarmonyInstance { get; }
        public MelonLogger LoggerInstance { get; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // A host may point it elsewhere, as a test does at a temporary folder.
        public static string UserDataDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
