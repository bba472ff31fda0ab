using System.Reflection;
using System.Text.Json;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;

namespace Example;

// The host's part of a run: what the loader, the game and the player do around Reacty.
public static class Host
{
    public const string DownloadCylinder = "Orrin.Reacty.Spawnable.DownloadCylinder";
    // Where the gallery shows its heading and status, in panel units.
    public static readonly Vector2 Heading = new(16, 240), Status = new(7, -251), FirstTile = new(-81, 137);
    const float FrameTime = 1f / 60;

    // Finds the mod as the loader does, through its MelonInfo attribute, and starts it.
    public static MelonMod LoadMod()
    {
        var info = Assembly.Load("Reacty").GetCustomAttribute<MelonInfoAttribute>();
        Console.WriteLine($"Loading {info.Name} {info.Version} by {info.Author}");
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        mod.OnInitializeMelon();
        mod.OnLateInitializeMelon();
        return mod;
    }

    // Installs the pallet: every catalog reaction but the last, and the download cylinder.
    public static void InstallPallet()
    {
        using var catalog = Assembly.Load("Reacty").GetManifestResourceStream("Reacty.Catalog.json");
        var reactions = JsonDocument.Parse(catalog).RootElement.EnumerateArray()
            .Select(reaction => "Quillmark.Reacty.Spawnable." + reaction.GetProperty("Id").GetString());
        AssetWarehouse.InstallPallet(reactions.SkipLast(1).Append(DownloadCylinder));
    }

    // Stands the player at the origin, looking along +z.
    public static void GiveRig()
    {
        var rig = new GameObject("Rig").AddComponent<RigManager>();
        rig.physicsRig = new GameObject("Physics rig").AddComponent<PhysicsRig>();
        rig.physicsRig.m_chest = Spot("Chest", new Vector3(0, 1.3f, 0));
        Player.RigManager = rig;
        Player.Head = Spot("Head", new Vector3(0, 1.6f, 0));
        Player.ControllerRig = new GameObject("Controller rig").AddComponent<ControllerRig>();
        Player.ControllerRig.m_head = Player.Head;
        Player.RightController = new GameObject("Right controller").AddComponent<BaseController>();
        Player.RightHand = Spot("Right hand", new Vector3(.2f, 1.2f, .3f)).gameObject.AddComponent<Hand>();
    }

    static Transform Spot(string name, Vector3 position)
    {
        var spot = new GameObject(name).transform;
        spot.position = position;
        return spot;
    }

    // Runs the frames of that many seconds, updating before the clock moves on.
    public static void Frames(MelonMod mod, float seconds)
    {
        for (float end = Time.unscaledTime + seconds; Time.unscaledTime < end; Time.unscaledTime += FrameTime)
            mod.OnUpdate();
    }

    public static Transform Gallery() => Resources.FindObjectsOfTypeAll<Canvas>().LastOrDefault()?.transform;

    // Where a point of the open gallery, in panel units, is in the world.
    public static Vector3 PanelPoint(Vector2 point)
    {
        var gallery = Gallery();
        return gallery.position + gallery.rotation * new Vector3(point.x * gallery.localScale.x, point.y * gallery.localScale.y, 0);
    }

    // Points the right hand at a point of the open gallery, from half a metre in front of it.
    public static void AimAt(Vector2 point)
    {
        var gallery = Gallery();
        var target = PanelPoint(point);
        Player.RightHand.transform.rotation = gallery.rotation;
        Player.RightHand.transform.position = target - gallery.rotation * new Vector3(0, .08f, .62f);
    }

    // Aims at a point of the gallery and pulls the trigger for one frame.
    public static void Pull(MelonMod mod, Vector2 point)
    {
        AimAt(point);
        Player.RightHand.PressIndexButton();
        Frames(mod, FrameTime / 2);
    }

    // Pulls the trigger on the control under a label, as a player reads it.
    public static void Pull(MelonMod mod, string label) => Pull(mod, Labels().First(text => text.text == label).rectTransform.anchoredPosition);

    static IEnumerable<TextMeshProUGUI> Labels() =>
        Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Where(text => text.transform.GetComponentInParent<Canvas>());

    public static string Label(Vector2 at) =>
        Labels().FirstOrDefault(text => text.rectTransform.anchoredPosition.Equals(at))?.text;
}
