/*
 * Checks the full load and unload cycle: loading registers the mod's creator-notice key and
 * patches PageItemView.Render with a prefix and a postfix, and OnDeinitializeMelon removes both.
 */
using Example;
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using PhasePosePlayback;
using Xunit;

namespace Reacty.Tests;

public class StartTests
{
    [Fact]
    public void LoaderFindsStartsAndUnloadsTheMod()
    {
        var render = typeof(PageItemView).GetMethod(nameof(PageItemView.Render));
        var mod = Host.LoadMod();
        var owner = mod.HarmonyInstance.Id;
        Assert.IsType<ReactyMod>(mod);
        Assert.True(CreatorNotice.IsRegistered(CreatorNotice.ReactyKey));
        // Patches are matched by the Harmony owner id, so patches from other owners on Render do
        // not affect the check.
        Assert.Contains(Harmony.GetPatchInfo(render).Prefixes, patch => patch.owner == owner);
        Assert.Contains(Harmony.GetPatchInfo(render).Postfixes, patch => patch.owner == owner);

        mod.OnDeinitializeMelon();
        Assert.False(CreatorNotice.IsRegistered(CreatorNotice.ReactyKey));
        var patches = Harmony.GetPatchInfo(render);
        // GetPatchInfo can return null once no patches remain, so an empty list is used in that
        // case.
        Assert.DoesNotContain(patches?.Prefixes.Concat(patches.Postfixes) ?? [], patch => patch.owner == owner);
    }
}
