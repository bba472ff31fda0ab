/*
 * Coordinates a one-time creator notice between mods through AppDomain data slots, which any code
 * in the process can read. Each mod registers its key, and TryShow builds the message and sets the
 * shared shown flag only once notify returns true.
 */
namespace PhasePosePlayback;

internal static class CreatorNotice
{
    internal const string Name = "DranoNor";
    internal const string Username = "LanbeZo";
    internal const string SimplePosesKey = "DranoNor.CreatorNotice.SimplePoses.v1";
    internal const string ReactyKey = "DranoNor.CreatorNotice.Reacty.v1";
    internal const string ShownKey = "DranoNor.CreatorNotice.Shown.v1";
    internal const string ReactyPresence = "Reacty.Presence";

    internal static bool IsRegistered(string key) =>
        AppDomain.CurrentDomain.GetData(key) is true;

    internal static void Register(string key, bool active) =>
        AppDomain.CurrentDomain.SetData(key, active);

    internal static bool TryShow(string mod, Func<string, float, bool> notify, string? displayName = null)
    {
        // Reacty steps aside when SimplePoses is registered, so with both loaded SimplePoses shows
        // the combined message.
        if (IsRegistered(ShownKey) || mod == "Reacty" && IsRegistered(SimplePosesKey)) return false;
        var both = IsRegistered(SimplePosesKey) && IsRegistered(ReactyKey);
        var which = both ? "SimplePoses and Reacty" : displayName ?? mod;
        if (!notify($"The creator of {which}, {Name}, is in the server with you!", 12f)) return false;
        Register(ShownKey, true);
        return true;
    }
}
