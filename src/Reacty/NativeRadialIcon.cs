/*
 * Hooks the radial menu's item render so a custom icon can be shown in place of a native one. The
 * constructor patches PageItemView.Render with a prefix and a postfix. It stores itself in a
 * static because Harmony calls the static hooks with no instance. Before each render, the prefix
 * restores the native icon state for the view this instance last changed. After the render, the
 * postfix calls Show and falls back to Clear if Show throws. Dispose unpatches only when it is
 * still the current instance, then destroys the created image and texture.
 */
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace Reacty;

internal sealed partial class NativeRadialIcon : IDisposable
{
    const string IconName = "Reacty radial icon";
    static NativeRadialIcon? _instance;

    readonly HarmonyLib.Harmony _harmony;
    readonly MethodInfo _render;
    readonly MethodInfo _prefix;
    readonly MethodInfo _postfix;
    Texture2D? _art;
    RawImage? _image;
    PageItemView? _iconView;
    GameObject? _nativeIcon;
    bool _nativeIconWasActive;

    internal PageItem? Item { get; set; }

    internal NativeRadialIcon(HarmonyLib.Harmony harmony)
    {
        _harmony = harmony;
        _render = AccessTools.Method(typeof(PageItemView), nameof(PageItemView.Render),
            new[] { typeof(PageItem), typeof(PageItemView.SegmentType) });
        _prefix = AccessTools.Method(typeof(NativeRadialIcon), nameof(BeforeRender));
        _postfix = AccessTools.Method(typeof(NativeRadialIcon), nameof(AfterRender));
        if (_render == null || _prefix == null || _postfix == null)
            throw new MissingMethodException("The radial view render hook is unavailable.");
        _harmony.Patch(_render, prefix: new HarmonyMethod(_prefix), postfix: new HarmonyMethod(_postfix));
        _instance = this;
    }

    static void BeforeRender(PageItemView __instance)
    {
        var instance = _instance;
        if (instance != null && __instance && instance._iconView == __instance) instance.RestoreNativeIcon();
    }

    static void AfterRender(PageItemView __instance, PageItem __0)
    {
        var instance = _instance;
        // These checks use Unity's overloaded bool, which also treats destroyed objects as
        // missing.
        if (instance == null || !__instance || !__instance.textMesh) return;
        try { instance.Show(__instance, __0); }
        catch { instance.Clear(); }
    }

    void RestoreNativeIcon()
    {
        if (_nativeIcon) _nativeIcon.SetActive(_nativeIconWasActive);
        // Forgetting the view stops the prefix from restoring again on later renders of it.
        _nativeIcon = null; _iconView = null;
    }

    internal void Clear()
    {
        Item = null;
        RestoreNativeIcon();
        if (_image) UnityEngine.Object.Destroy(_image.gameObject);
        _image = null;
        if (_art) UnityEngine.Object.Destroy(_art);
        _art = null;
    }

    public void Dispose()
    {
        // The hooks are shared, so only the instance the static still points to clears it and
        // unhooks; an older instance can't unhook a newer one.
        if (ReferenceEquals(_instance, this))
        {
            _instance = null;
            _harmony.Unpatch(_render, _prefix);
            _harmony.Unpatch(_render, _postfix);
        }
        Clear();
    }
}
