// Stand-in for the game (Il2CppSLZ.Marrow and Il2CppSLZ.Bonelab): the player's rig and buttons, a
// warehouse of the crates the host installs, a spawner, and the radial popup menu with its views.
using System.Runtime.CompilerServices;
using Il2CppCysharp.Threading.Tasks;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppSLZ.Marrow
{
    public sealed class RigManager : Component
    {
        public PhysicsRig physicsRig;
    }

    public sealed class PhysicsRig : Component
    {
        public Transform m_chest;
    }

    public sealed class ControllerRig : Component
    {
        public Transform m_head;
    }

    public sealed class BaseController : Component
    {
        float _bPressedAt = float.NaN;
        // A button is down only in the frame (the Time.unscaledTime) that the host pressed it.
        public void PressBButton() => _bPressedAt = Time.unscaledTime;
        public bool GetBButtonDown() => _bPressedAt == Time.unscaledTime;
    }

    public sealed class Hand : Component
    {
        float _indexPressedAt = float.NaN;
        public void PressIndexButton() => _indexPressedAt = Time.unscaledTime;
        public bool GetIndexButtonDown() => _indexPressedAt == Time.unscaledTime;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    // Reacty imports this namespace; none of its types are called.
    public static class InteractionNamespace;
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public sealed class Barcode
    {
        public string ID { get; set; }
    }

    public sealed class Crate(string barcode)
    {
        public Barcode Barcode { get; } = new() { ID = barcode };
    }

    public static class AssetWarehouse
    {
        static readonly Dictionary<string, Crate> Crates = new(StringComparer.Ordinal);

        // Installing a pallet replaces the crates installed before.
        public static void InstallPallet(IEnumerable<string> barcodes)
        {
            Crates.Clear();
            foreach (var barcode in barcodes) Crates[barcode] = new Crate(barcode);
        }

        internal static Crate Find(Barcode barcode) => barcode?.ID is { } id ? Crates.GetValueOrDefault(id) : null;
    }

    public sealed class SpawnableCrateReference
    {
        public Barcode _barcode;
        public Crate Crate => AssetWarehouse.Find(_barcode);
        public bool IsValid() => Crate != null;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public sealed class Spawnable
    {
        public SpawnableCrateReference crateRef;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public sealed class Poolee : Component
    {
        public ulong ID { get; internal set; }
        public bool IsInPool { get; private set; }

        public void Despawn()
        {
            IsInPool = true;
            gameObject.SetActive(false);
        }
    }

    public static class AssetSpawner
    {
        static readonly HashSet<Crate> Registered = [];
        static ulong _lastId;

        /// <summary>
        /// Only an installed crate is recorded here, and nothing is loaded or pooled; a crate that
        /// is not installed is passed over without a warning. Marrow's Register sets up a pool for
        /// the spawnable.
        /// </summary>
        public static void Register(Spawnable spawnable)
        {
            if (spawnable.crateRef.Crate is { } crate) Registered.Add(crate);
        }

        /// <summary>
        /// Every argument after rotation is ignored here, so scale, parent, group ID and the three
        /// callbacks never take effect, and the task holds its result at once. Marrow's spawner
        /// applies them and finishes the spawn later.
        /// </summary>
        public static UniTask<Poolee> SpawnAsync(Spawnable spawnable, Vector3 position, Quaternion rotation,
            Il2CppSystem.Nullable<Vector3> scale, Transform parent, bool ignorePolicy, Il2CppSystem.Nullable<int> groupId,
            Action<GameObject> spawnAction, Action<GameObject> despawnAction, Action<Poolee> pooleeAction) =>
            new(Spawn(spawnable, position, rotation));

        // Only a registered, installed crate spawns: a GameObject holding a Poolee with a new ID and a
        // Rigidbody.
        internal static Poolee Spawn(Spawnable spawnable, Vector3 position, Quaternion rotation)
        {
            var crate = spawnable.crateRef.Crate;
            if (crate == null || !Registered.Contains(crate)) return null;
            var spawned = new GameObject(crate.Barcode.ID);
            spawned.transform.position = position;
            spawned.transform.rotation = rotation;
            spawned.AddComponent<Rigidbody>();
            var poolee = spawned.AddComponent<Poolee>();
            poolee.ID = ++_lastId;
            return poolee;
        }
    }
}

namespace Il2CppSLZ.Bonelab
{
    public sealed class UIRig : Component
    {
        public static UIRig Instance { get; private set; }
        public PopUpMenuView popUpMenu;

        // Builds a new UI rig with an empty home page and a view for each direction.
        public static UIRig Create()
        {
            Instance = Child<UIRig>(null, "UI rig");
            var popup = Instance.popUpMenu = Child<PopUpMenuView>(Instance, "Pop-up menu");
            var pageView = popup.radialPageView = Child<PageView>(popup, "Radial page");
            pageView.m_HomePage = new Page();
            pageView.Views = new PageItemView[8];
            for (int direction = 0; direction < pageView.Views.Length; direction++)
            {
                var view = pageView.Views[direction] = Child<PageItemView>(pageView, $"Radial item {direction}");
                view.textMesh = Child<TextMeshProUGUI>(view, "Label");
                view.icon = Child<RawImage>(view, "Icon");
            }
            return Instance;
        }

        static T Child<T>(Component parent, string name) where T : Component, new()
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(parent?.transform, false);
            return gameObject.AddComponent<T>();
        }
    }

    public sealed class PopUpMenuView : Component
    {
        public bool isActive;
        public PageView radialPageView;

        // Opening renders each home-page item in the view for its direction.
        public void Activate()
        {
            isActive = true;
            foreach (var item in radialPageView.m_HomePage.items.ToArray())
                radialPageView.Views[(int)item.direction].Render(item, PageItemView.SegmentType.Outer);
        }

        public void Choose(PageItem.Directions direction) =>
            radialPageView.m_HomePage.items.Find(item => item.direction == direction)?.action();

        public void Deactivate() => isActive = false;
    }

    public sealed class PageView : Component
    {
        public Page m_HomePage;
        public PageItemView[] Views { get; internal set; }
    }

    public sealed class Page
    {
        public List<PageItem> items = [];
    }

    public sealed class PageItem(string name, PageItem.Directions direction, Il2CppSystem.Action action)
    {
        public enum Directions { North, NorthEast, East, SouthEast, South, SouthWest, West, NorthWest }

        public string name = name;
        public Directions direction = direction;
        public Il2CppSystem.Action action = action;
    }

    public sealed class PageItemView : Component
    {
        public enum SegmentType { Inner, Outer }

        public TextMeshProUGUI textMesh;
        public RawImage icon;

        // Not inlined, so Harmony can patch it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render(PageItem item, SegmentType segmentType) => textMesh.text = item.name;
    }
}
