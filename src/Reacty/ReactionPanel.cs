/*
 * Builds a world-space gallery panel about a metre in front of the head, with a category sidebar,
 * a four-by-three grid of reaction thumbnails, paging buttons and a pointer line. The caller
 * passes a ray to Point, which hit-tests it against the panel plane in canvas units and updates
 * the hover state. Click then acts on whatever is hovered. Category and page live in the shared
 * ReactionGallery, and ShowPage reconciles the tiles against its VisibleReactions. Dispose
 * destroys the textures, material and objects created here, and the constructor calls it if setup
 * throws.
 */
using System;
using System.Collections.Generic;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Reacty;

internal sealed class ReactionPanel : IDisposable
{
    /// <summary>
    /// Panel palette: Ink for the backdrop, Surface for idle controls, Hover and Highlight for
    /// pointer feedback, and Active for the selected category.
    /// </summary>
    private static readonly Color Ink = new(.035f, .052f, .085f, .985f);
    private static readonly Color Surface = new(.085f, .121f, .18f);
    private static readonly Color Hover = new(.15f, .21f, .30f);
    private static readonly Color Active = new(.29f, .185f, .104f);
    private static readonly Color Highlight = new(.99f, .68f, .32f);
    private static readonly Color Muted = new(.69f, .75f, .86f);
    /// <summary>
    /// Canvas units. Every position below is an offset from the panel centre, because Place anchors
    /// each element at the middle of the root.
    /// </summary>
    private static readonly Vector2 PanelSize = new(732, 544);
    private static readonly Vector2 TileSize = new(112, 117);
    private static readonly Vector2 StarSize = new(36, 36);
    /// <summary>
    /// Three rows of four tiles make one page.
    /// </summary>
    private const int Columns = 4, PerPage = 12;

    private readonly GameObject _root;
    private readonly ReactionGallery _gallery;
    /// <summary>
    /// Hint shown in the status line whenever no other message is set.
    /// </summary>
    private readonly string _controls;
    private TMP_FontAsset _font;
    private Material _pointerMaterial;
    private LineRenderer _pointer;
    private RectTransform _reticle;
    private Button _previous, _next, _hoverButton;
    private Tile _hoverTile;
    private bool _hoverStar;
    private TextMeshProUGUI _heading, _pageNumber, _empty, _status;
    private readonly List<Button> _buttons = [];
    /// <summary>
    /// Icon textures cached by file name and shared by every image using that icon. Dispose
    /// destroys them.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _icons = [];
    /// <summary>
    /// Fixed tile slots that are reused across pages. A slot with a null Reaction is empty and
    /// hidden.
    /// </summary>
    private readonly Tile[] _tiles = new Tile[PerPage];

    /// <summary>
    /// A null download hides the download button. Close is wired to the "x" button.
    /// </summary>
    internal ReactionPanel(Transform head, ReactionGallery gallery, Action close, Action download, string controls = "Trigger to throw   ·   B to close", string title = "Reacty")
    {
        _gallery = gallery;
        _controls = controls;
        _root = new GameObject("Reacty gallery") { hideFlags = HideFlags.DontSave };
        // If any step throws, Dispose removes whatever was built so far before the exception is
        // rethrown.
        try
        {
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 20;
            var rect = _root.GetComponent<RectTransform>();
            rect.sizeDelta = PanelSize;
            // At 0.0014 metres per unit, the 732 by 544 panel is about 1.02 by 0.76 metres.
            rect.localScale = Vector3.one * .0014f;
            // Projecting the gaze onto the horizontal plane keeps the panel upright. When looking
            // almost straight up or down, the projection is shorter than 0.1, so world forward is
            // used instead.
            Vector3 forward = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            if (forward.sqrMagnitude < .01f) forward = Vector3.forward;
            forward.Normalize();
            // Places the panel 1.08 metres ahead and 7 centimetres below the head.
            rect.position = head.position + forward * 1.08f - Vector3.up * .07f;
            // The canvas forward points away from the viewer, which Point relies on to accept only
            // rays that hit the front face.
            rect.rotation = Quaternion.LookRotation(forward, Vector3.up);

            // Without any TMP font, Text returns null, so labels are skipped and every stored
            // label is null-checked later.
            _font = TMP_Settings.defaultFontAsset;
            if (!_font)
                foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    if (font) { _font = font; break; }

            // Sibling order decides drawing order, so the backdrop is created first and later
            // elements draw over it.
            Image("Panel", Vector2.zero, PanelSize, Ink);
            Image("Accent", new Vector2(0, 270), new Vector2(PanelSize.x, 4), Highlight);
            Image("Sidebar", new Vector2(-267, -16), new Vector2(173, 482), new Color(.053f, .076f, .12f));
            Image("Header divider", new Vector2(0, 207), new Vector2(704, 1), Surface);
            Image("Footer divider", new Vector2(98, -232), new Vector2(506, 1), Surface);
            Icon("reacty", new Vector2(-327, 239), 35, Color.white);
            var titleLabel = Text(title, new Vector2(-225, 240), new Vector2(157, 41), 29, Color.white, TextAlignmentOptions.Left);
            if (titleLabel)
            {
                titleLabel.enableWordWrapping = false;
                titleLabel.enableAutoSizing = true;
                titleLabel.fontSizeMin = 20;
                titleLabel.fontSizeMax = 29;
            }
            _heading = Text("", new Vector2(16, 240), new Vector2(318, 40), 24, Color.white, TextAlignmentOptions.Left);

            // The All button takes the All category so that ShowPage can paint it Active. Its icon
            // and label are separate images created afterwards so they draw on top.
            AddButton(new Vector2(238, 240), new Vector2(96, 37), null, () => { SelectCategory(ReactionGallery.All); }, ReactionGallery.All);
            Icon("layout-grid", new Vector2(211, 240), 17, Muted);
            Text("All", new Vector2(253, 240), new Vector2(55, 37), 17, Color.white, TextAlignmentOptions.Left);
            AddButton(new Vector2(322, 240), new Vector2(44, 37), "x", close);

            // Sidebar rows are stacked 28 units apart, going down from y 185.
            float sidebarY = 185f;
            AddCategory(ReactionGallery.Favorites, sidebarY);
            sidebarY -= 28f;
            // Captures sidebarY, so each section continues below the previous one: a header, a
            // divider, then one row per category.
            void Section(string title, string[] categories)
            {
                Text(title, new Vector2(-307, sidebarY), new Vector2(78, 20), 14, Muted, TextAlignmentOptions.Left);
                Image("Section divider", new Vector2(-235, sidebarY), new Vector2(86, 1), Muted);
                sidebarY -= 28f;
                foreach (var category in categories)
                {
                    AddCategory(category, sidebarY);
                    sidebarY -= 28f;
                }
            }
            Section("People", gallery.PeopleCategories);
            Section("Type", gallery.TypeCategories);

            // Index modulo 4 gives the column and index divided by 4 gives the row. For example,
            // index 5 lands at (-81+119, 137-127) = (38, 10), with its star at (73, 48) in the
            // tile's upper right.
            for (int index = 0; index < _tiles.Length; index++)
            {
                Vector2 center = new(-81 + index % Columns * 119, 137 - index / Columns * 127);
                Vector2 starCenter = center + new Vector2(35, 38);
                // Creation order layers the background, preview, star base and star from bottom to
                // top. The two rects are used for manual hit-testing.
                _tiles[index] = new Tile(
                    Image("Reaction tile", center, TileSize, Surface),
                    Image("Reaction preview", center, TileSize, Color.white),
                    Image("Favorite button", starCenter, StarSize, Ink),
                    Icon("star", starCenter, 22, Color.white),
                    Area(center, TileSize),
                    Area(starCenter, StarSize));
            }
            _empty = Text("No favorites yet. Point at a reaction and select its star.", new Vector2(98, 8), new Vector2(485, 70), 19, Muted);
            _previous = AddButton(new Vector2(18, -206), new Vector2(50, 37), "chevron-left", () => ChangePage(-1));
            _next = AddButton(new Vector2(178, -206), new Vector2(50, 37), "chevron-right", () => ChangePage(1));
            _pageNumber = Text("", new Vector2(98, -206), new Vector2(104, 35), 17, Color.white);
            _status = Text("", new Vector2(7, -251), new Vector2(317, 33), 14, Muted);
            if (download != null)
            {
                // Carries no category, so it never shows as Active. The label is created after the
                // button so it draws over the background.
                AddButton(new Vector2(260, -251), new Vector2(174, 27), null, download);
                Text("Download for everyone", new Vector2(260, -251), new Vector2(172, 27), 14, Muted);
            }

            // The reticle is a dark outline with a white dot child. It stays hidden until the ray
            // lands on the panel.
            _reticle = Image("Pointer outline", Vector2.zero, new Vector2(10, 10), Ink).rectTransform;
            var dot = Image("Pointer dot", Vector2.zero, new Vector2(6, 6), Color.white).rectTransform;
            dot.SetParent(_reticle, false);
            dot.anchoredPosition = Vector2.zero;
            _reticle.gameObject.SetActive(false);
            // If neither shader exists, no pointer line is made and Point skips drawing it.
            var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
            if (shader)
            {
                _pointerMaterial = new Material(shader) { color = Highlight };
                var pointerObject = new GameObject("Reacty pointer");
                pointerObject.transform.SetParent(rect, false);
                _pointer = pointerObject.AddComponent<LineRenderer>();
                _pointer.sharedMaterial = _pointerMaterial;
                // Drawn one sorting step above the canvas so the line is not hidden behind the
                // panel.
                _pointer.sortingOrder = canvas.sortingOrder + 1;
                _pointer.useWorldSpace = true;
                _pointer.positionCount = 2;
                _pointer.startWidth = .0025f; _pointer.endWidth = .0013f;
                _pointer.startColor = _pointer.endColor = Highlight;
                _pointer.enabled = false;
            }
            ShowPage();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Each sidebar row is a 164-wide button tagged with its category. Favorites gets a highlighted
    /// star icon and every other category gets a folder icon.
    /// </summary>
    private void AddCategory(string category, float y)
    {
        Vector2 center = new(-267, y);
        bool favorites = category == ReactionGallery.Favorites;
        AddButton(center, new Vector2(164, 25), null, () => SelectCategory(category), category);
        Icon(favorites ? "star" : "folder", center + new Vector2(-62, 0), 15, favorites ? Highlight : Muted);
        Text(category, center + new Vector2(12, 0), new Vector2(126, 25), 16, Color.white, TextAlignmentOptions.Left);
    }

    /// <summary>
    /// Reselecting the current category does nothing. Switching categories resets the page to zero.
    /// </summary>
    private void SelectCategory(string category)
    {
        if (_gallery.Category == category) return;
        _gallery.Category = category;
        _gallery.Page = 0;
        ShowPage();
    }

    /// <summary>
    /// The icon is reparented to the button background so it hides along with it, as the paging
    /// buttons do. Zeroing its anchored position centres it in the button.
    /// </summary>
    private Button AddButton(Vector2 center, Vector2 size, string icon, Action click, string category = null)
    {
        var button = new Button(Image("Button", center, size, Surface), Area(center, size), click, category);
        _buttons.Add(button);
        if (icon != null)
        {
            var image = Icon(icon, center, 22, Color.white);
            image.transform.SetParent(button.Background.transform, false);
            image.rectTransform.anchoredPosition = Vector2.zero;
        }
        return button;
    }

    /// <summary>
    /// No bounds check is made here. ShowPage clamps the page into range.
    /// </summary>
    private void ChangePage(int step)
    {
        _gallery.Page += step;
        ShowPage();
    }

    private void ShowPage()
    {
        // Clears hover before the tiles change so that no stale tile or button stays highlighted.
        SetHover(null, null, false);
        Reaction[] reactions = _gallery.VisibleReactions();
        // Ceiling division: 13 reactions give (13+11)/12 = 2 pages, and 0 reactions give 0 pages.
        int pages = (reactions.Length + PerPage - 1) / PerPage;
        // The Max keeps the upper bound at zero when there are no pages, so the page becomes 0.
        _gallery.Page = Mathf.Clamp(_gallery.Page, 0, Mathf.Max(0, pages - 1));
        if (_heading) _heading.text = _gallery.Category;
        foreach (Button button in _buttons) button.Background.color = ButtonColor(button);
        // A disabled paging button is both hidden and skipped by Point's hit-testing.
        _previous.Enabled = _gallery.Page > 0;
        _next.Enabled = _gallery.Page + 1 < pages;
        _previous.Background.gameObject.SetActive(_previous.Enabled);
        _next.Background.gameObject.SetActive(_next.Enabled);
        if (_empty) _empty.gameObject.SetActive(reactions.Length == 0);
        if (_pageNumber) _pageNumber.text = pages > 1 ? $"{_gallery.Page + 1} / {pages}" : "";
        // Empty input restores the controls hint.
        Status("");
        int first = _gallery.Page * PerPage;
        for (int index = 0; index < _tiles.Length; index++)
        {
            Tile tile = _tiles[index];
            Reaction reaction = first + index < reactions.Length ? reactions[first + index] : null;
            // A slot that keeps the same reaction object keeps its loaded thumbnail, so only
            // changed slots reload.
            if (ReferenceEquals(tile.Reaction, reaction)) continue;
            ReleasePreview(tile);
            tile.Reaction = reaction;
            tile.Background.gameObject.SetActive(reaction != null);
            tile.Preview.gameObject.SetActive(reaction != null);
            if (reaction == null) continue;
            // The tile owns this texture, and ReleasePreview destroys it when the slot changes or
            // the panel is disposed.
            tile.Texture = ReactionArt.Load(reaction.Thumbnail);
            tile.Preview.texture = tile.Texture;
            // Fits the thumbnail inside the tile with a 6-unit margin while keeping its aspect
            // ratio. For example, a 200 by 100 texture gets min(100/200, 105/100) = 0.5 and is
            // shown at 100 by 50.
            float scale = Mathf.Min((TileSize.x - 12) / tile.Texture.width, (TileSize.y - 12) / tile.Texture.height);
            tile.Preview.rectTransform.sizeDelta = new Vector2(tile.Texture.width * scale, tile.Texture.height * scale);
        }
        // The second pass also covers slots skipped above, returning every tile to its unhovered
        // look with its star hidden.
        foreach (Tile tile in _tiles)
        {
            tile.Background.gameObject.SetActive(tile.Reaction != null);
            tile.Preview.gameObject.SetActive(tile.Reaction != null);
            PaintTile(tile, false, false);
        }
    }

    /// <summary>
    /// Takes a world-space ray, such as one from a controller.
    /// </summary>
    internal void Point(Ray ray)
    {
        Transform panel = _root.transform;
        Plane plane = new(panel.forward, panel.position);
        // Plane.Raycast fails for parallel rays and hits behind the origin. The extra checks also
        // reject hits beyond 2.5 metres and rays that approach the panel from behind.
        bool hit = plane.Raycast(ray, out float distance) && distance <= 2.5f && Vector3.Dot(ray.direction, panel.forward) > 0;
        // On a miss, the pointer line is drawn 1 metre along the ray.
        Vector3 world = ray.GetPoint(hit ? distance : 1f);
        Button target = null;
        Tile tileTarget = null;
        bool star = false, overPanel = false;
        if (hit)
        {
            // The inverse transform includes the canvas scale, so the point comes out in the same
            // centred canvas units as the Area rects.
            Vector3 local = panel.InverseTransformPoint(world);
            Vector2 point = new(local.x, local.y);
            overPanel = Area(Vector2.zero, PanelSize).Contains(point);
            if (overPanel) _reticle.anchoredPosition = point;
            // Buttons take priority over tiles, and the first match in creation order wins.
            foreach (Button button in _buttons)
                if (button.Enabled && button.Area.Contains(point)) { target = button; break; }
            if (target == null)
                foreach (Tile tile in _tiles)
                    if (tile.Reaction != null && tile.Area.Contains(point))
                    {
                        tileTarget = tile;
                        // The star rect lies entirely inside its tile, extending at most 53 of 56
                        // units across and 56 of 58.5 units up, so it is only tested once the tile
                        // is hit.
                        star = tile.StarArea.Contains(point);
                        break;
                    }
        }
        _reticle.gameObject.SetActive(overPanel);
        SetHover(target, tileTarget, star);
        if (_pointer)
        {
            _pointer.enabled = true;
            _pointer.SetPosition(0, ray.origin);
            // Pulls the line end 3 millimetres toward the viewer so it is not buried in the canvas
            // surface.
            _pointer.SetPosition(1, overPanel ? world - panel.forward * .003f : world);
        }
    }

    /// <summary>
    /// Returns the hovered reaction only when a tile body is hovered. Buttons and stars perform
    /// their action and return null.
    /// </summary>
    internal Reaction Click()
    {
        if (_hoverButton != null)
        {
            _hoverButton.Click();
            return null;
        }
        if (_hoverTile?.Reaction == null) return null;
        if (!_hoverStar) return _hoverTile.Reaction;
        // File errors while saving favorites show a message and leave the display unchanged. Any
        // other exception propagates.
        try { _gallery.ToggleFavorite(_hoverTile.Reaction); }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
        {
            Status("Could not save your favorites.");
            return null;
        }
        // In the Favorites view, unfavoriting changes the list, so the page is rebuilt. Elsewhere,
        // only the hovered star is repainted to show the new state.
        if (_gallery.Category == ReactionGallery.Favorites) ShowPage(); else PaintTile(_hoverTile, true, true);
        return null;
    }

    private Color ButtonColor(Button button) => button.Category == _gallery.Category ? Active : Surface;

    /// <summary>
    /// Button and tile hover are tracked independently, though Point never passes both.
    /// </summary>
    private void SetHover(Button button, Tile tile, bool star)
    {
        if (button != _hoverButton)
        {
            if (_hoverButton != null) _hoverButton.Background.color = ButtonColor(_hoverButton);
            _hoverButton = button;
            if (button != null) button.Background.color = Hover;
        }
        // Returns early when nothing changed, which avoids repainting and icon lookups on every
        // call.
        if (tile == _hoverTile && star == _hoverStar) return;
        if (_hoverTile != null) PaintTile(_hoverTile, false, false);
        _hoverTile = tile;
        _hoverStar = star;
        if (tile != null) PaintTile(tile, true, star);
    }

    /// <summary>
    /// Star controls are shown only while a tile is hovered, and favorite status is queried only
    /// then.
    /// </summary>
    private void PaintTile(Tile tile, bool hover, bool star)
    {
        tile.Background.color = hover ? Highlight : Surface;
        tile.StarBase.gameObject.SetActive(hover);
        tile.Star.gameObject.SetActive(hover);
        if (!hover) return;
        bool favorite = _gallery.IsFavorite(tile.Reaction);
        tile.StarBase.color = star ? Hover : Ink;
        tile.Star.color = favorite || star ? Highlight : Color.white;
        tile.Star.texture = GetIcon(favorite ? "star-filled" : "star");
    }

    /// <summary>
    /// Builds the rect from its centre, matching the centred pivot that Place sets.
    /// </summary>
    private static Rect Area(Vector2 center, Vector2 size) => new(center - size / 2, size);

    /// <summary>
    /// Loads each icon at most once per panel.
    /// </summary>
    private Texture2D GetIcon(string name)
    {
        if (!_icons.TryGetValue(name, out var texture)) _icons.Add(name, texture = ReactionArt.Load($"Icons.{name}.png"));
        return texture;
    }

    private RawImage Icon(string name, Vector2 center, float size, Color color)
    {
        var image = Image(name + " icon", center, new(size, size), color);
        image.texture = GetIcon(name);
        return image;
    }

    /// <summary>
    /// Raycast targets are off because hit-testing is done by hand in Point.
    /// </summary>
    private RawImage Image(string name, Vector2 center, Vector2 size, Color color)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(_root.transform, false);
        var image = gameObject.AddComponent<RawImage>();
        image.color = color;
        image.raycastTarget = false;
        Place(image.rectTransform, center, size);
        return image;
    }

    /// <summary>
    /// Returns null when no font was found, so callers must check the result.
    /// </summary>
    private TextMeshProUGUI Text(string message, Vector2 center, Vector2 size, float fontSize, Color color, TextAlignmentOptions alignment = TextAlignmentOptions.Center)
    {
        if (!_font) return null;
        var gameObject = new GameObject("Reacty label");
        gameObject.transform.SetParent(_root.transform, false);
        var text = gameObject.AddComponent<TextMeshProUGUI>();
        text.font = _font;
        text.text = message;
        text.fontSize = fontSize;
        text.alignment = alignment;
        text.color = color;
        text.raycastTarget = false;
        Place(text.rectTransform, center, size);
        return text;
    }

    private static void Place(RectTransform rect, Vector2 center, Vector2 size)
    {
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
        rect.anchoredPosition = center;
        rect.sizeDelta = size;
    }

    /// <summary>
    /// Detaches the texture from the preview before destroying it, then forgets it so it is not
    /// destroyed twice.
    /// </summary>
    private static void ReleasePreview(Tile tile)
    {
        if (!tile.Texture) return;
        tile.Preview.texture = null;
        UnityEngine.Object.Destroy(tile.Texture);
        tile.Texture = null;
    }

    /// <summary>
    /// Null or empty shows the controls hint instead.
    /// </summary>
    internal void Status(string message)
    {
        if (_status) _status.text = string.IsNullOrEmpty(message) ? _controls : message;
    }

    public void Dispose()
    {
        // Tiles may be null if the constructor failed before filling them.
        foreach (Tile tile in _tiles) if (tile != null) ReleasePreview(tile);
        foreach (Texture2D texture in _icons.Values) if (texture) UnityEngine.Object.Destroy(texture);
        _icons.Clear();
        // Destroying the root also takes its children, including the pointer object. The material
        // is not a child, so it is destroyed separately.
        if (_root) UnityEngine.Object.Destroy(_root);
        if (_pointerMaterial) UnityEngine.Object.Destroy(_pointerMaterial);
    }

    /// <summary>
    /// Enabled is only changed for the paging buttons. Category is null for buttons that never show
    /// as Active.
    /// </summary>
    private sealed class Button(
        RawImage background,
        Rect area,
        Action click,
        string category)
    {
        internal RawImage Background { get; } = background;
        internal Rect Area { get; } = area;
        internal Action Click { get; } = click;
        internal string Category { get; } = category;
        internal bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// Reaction is null for an empty slot. Texture holds the thumbnail that this tile owns.
    /// </summary>
    private sealed class Tile(
        RawImage background,
        RawImage preview,
        RawImage starBase,
        RawImage star,
        Rect area,
        Rect starArea)
    {
        internal RawImage Background { get; } = background;
        internal RawImage Preview { get; } = preview;
        internal RawImage StarBase { get; } = starBase;
        internal RawImage Star { get; } = star;
        internal Rect Area { get; } = area;
        internal Rect StarArea { get; } = starArea;
        internal Reaction Reaction { get; set; }
        internal Texture2D Texture { get; set; }
    }
}
