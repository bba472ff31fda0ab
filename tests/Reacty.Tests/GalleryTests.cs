/*
 * Exercises the reaction gallery in two ways. One is the full mod run: pulling at panel points and
 * labelled buttons, then reading back labels and shown previews. The other is ReactionGallery and
 * ReactionPanel built directly. The favourites file under the run's user data is the shared state:
 * tests write it, corrupt it or block it with a folder, to check what the gallery saves, loads and
 * reports. Previews counts only preview images whose GameObject is active.
 */
using BoneLib;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Reacty.Tests;

public class GalleryTests : ModRun
{
    /// <summary>
    /// Panel coordinates of the page arrows, the page label and the close button. They are also the
    /// anchoredPosition values that Shown matches exactly.
    /// </summary>
    static readonly Vector2 Next = new(178, -206), Previous = new(18, -206), PageNumber = new(98, -206), Close = new(322, 240);
    static readonly Vector2 FirstStar = Host.FirstTile + new Vector2(35, 38);
    string Favorites => Path.Combine(UserData, "Reacty", "favorites.json");

    static string[] Previews() => Resources.FindObjectsOfTypeAll<RawImage>()
        .Where(image => image.name == "Reaction preview" && image.gameObject.activeSelf).Select(image => image.texture.name).ToArray();

    [Fact]
    public void BrowsingStarringAndReopening()
    {
        OpenGallery();
        Host.Pull(Mod, "Dance");
        Assert.Equal("Dance", Host.Label(Host.Heading));
        // Dance is expected to fill four previews. Choosing All again while on page 2 must keep
        // page 2.
        Assert.Equal(4, Previews().Length);
        Host.Pull(Mod, "All");
        Host.Pull(Mod, Next);
        Assert.Equal("2 / 2", Host.Label(PageNumber));
        Host.Pull(Mod, "All");
        Assert.Equal("2 / 2", Host.Label(PageNumber));

        // Hovering alone, for 0.05 s with no pull, must already show a star icon.
        Host.AimAt(FirstStar);
        Host.Frames(Mod, .05f);
        Assert.Contains(Resources.FindObjectsOfTypeAll<RawImage>(), image => image.name == "star icon" && image.gameObject.activeSelf);
        Host.Pull(Mod, FirstStar);
        // Starring writes the file at once, as a JSON array of reaction names.
        Assert.Equal("[\"LaughPoint\"]", File.ReadAllText(Favorites));
        Host.Pull(Mod, Close);
        Assert.Null(Host.Gallery());

        // The next start reads the saved favourites.
        Mod.OnDeinitializeMelon();
        // A fresh load and a new UI rig hook follow the deinitialized mod, so only the file on
        // disk carries the star across.
        Mod = Host.LoadMod();
        Hooking.OnUIRigCreated();
        Host.Frames(Mod, .1f);
        OpenGallery();
        Host.Pull(Mod, "Favorites");
        Assert.Equal(["Thumbnails.LaughPoint.png"], Previews());
        // Unstarring in Favorites rebuilds the page.
        Host.Pull(Mod, FirstStar);
        Assert.Empty(Previews());
        Assert.Equal("No favorites yet. Point at a reaction and select its star.", Host.Label(new Vector2(98, 8)));
        // The right controller's B button is expected to close the gallery within the next frame.
        Player.RightController.PressBButton();
        Host.Frames(Mod, .01f);
        Assert.Null(Host.Gallery());
    }

    [Fact]
    public void GalleryListsCategoriesAndSavesSortedFavorites()
    {
        // The warning callback throws, so any warning fails this test.
        var gallery = new ReactionGallery(Favorites, message => throw new Xunit.Sdk.XunitException(message));
        Assert.Equal(["Flamingo", "Speed"], gallery.PeopleCategories);
        Assert.Equal(["Dance", "Laugh"], gallery.TypeCategories);
        // The default view shows all 14 reactions, and Speed holds 3 of them.
        Assert.Equal(14, gallery.VisibleReactions().Length);
        gallery.Category = "Speed";
        var speed = gallery.VisibleReactions();
        Assert.All(speed, reaction => Assert.Equal("Speed", reaction.Category));
        Assert.Equal(3, speed.Length);

        // Toggling 2, then 0, then 1 twice leaves 0 and 2 starred. The file must list them in
        // order, with no .tmp file left over.
        gallery.ToggleFavorite(speed[2]);
        gallery.ToggleFavorite(speed[0]);
        gallery.ToggleFavorite(speed[1]);
        gallery.ToggleFavorite(speed[1]);
        gallery.Category = ReactionGallery.Favorites;
        Assert.Equal([speed[0], speed[2]], gallery.VisibleReactions());
        Assert.Equal("[\"SpeedCheer\",\"SpeedFacepalm\"]", File.ReadAllText(Favorites));
        Assert.False(File.Exists(Favorites + ".tmp"));
    }

    [Fact]
    public void UnreadableFavoritesOnlyWarn()
    {
        // A file that is not JSON must give exactly one warning with this prefix and an empty
        // Favorites view, not an exception.
        Directory.CreateDirectory(Path.GetDirectoryName(Favorites));
        File.WriteAllText(Favorites, "not json");
        var warnings = new List<string>();
        var gallery = new ReactionGallery(Favorites, warnings.Add);
        Assert.StartsWith("Could not read Reacty favorites: ", Assert.Single(warnings));
        gallery.Category = ReactionGallery.Favorites;
        Assert.Empty(gallery.VisibleReactions());
    }

    [Fact]
    public void AFailedSaveLeavesTheStarAsItWas()
    {
        // A folder where the file should be makes the save fail.
        Directory.CreateDirectory(Favorites);
        // With the folder in the way, the star pull must report the failure in the status line and
        // leave Favorites empty.
        OpenGallery();
        Host.Pull(Mod, FirstStar);
        Assert.Equal("Could not save your favorites.", Status);
        Host.Pull(Mod, "Favorites");
        Assert.Empty(Previews());
    }

    [Fact]
    public void PagesClampAndArrowsHideAtTheEnds()
    {
        // Page 7 is past the end, so the panel is expected to clamp it to index 1, shown as "2 /
        // 2", with only Previous visible. One click on Previous then reaches the first page.
        var gallery = new ReactionGallery(Favorites, _ => { }) { Page = 7 };
        using var panel = new ReactionPanel(Player.Head, gallery, () => { }, null);
        Assert.Equal(1, gallery.Page);
        Assert.Equal("2 / 2", Host.Label(PageNumber));
        Assert.True(Shown(Previous));
        Assert.False(Shown(Next));
        Click(panel, Previous);
        Assert.Equal("1 / 2", Host.Label(PageNumber));
        Assert.False(Shown(Previous));
        Assert.True(Shown(Next));
    }

    [Fact]
    public void OnlyARayFromTheFrontWithinReachHits()
    {
        var gallery = new ReactionGallery(Favorites, _ => { });
        using var panel = new ReactionPanel(Player.Head, gallery, () => { }, null);
        // Hits travel along the panel's forward. A ray from 0.5 on the other side, pointing back,
        // misses. Starting 2.6 away misses, while 2.4 away hits, so the reach lies between those
        // two distances.
        var tile = Host.PanelPoint(Host.FirstTile);
        var forward = Host.Gallery().forward;
        panel.Point(new Ray(tile + forward * .5f, forward * -1));
        Assert.Null(panel.Click());
        panel.Point(new Ray(tile - forward * 2.6f, forward));
        Assert.Null(panel.Click());
        panel.Point(new Ray(tile - forward * 2.4f, forward));
        Assert.Same(gallery.VisibleReactions()[0], panel.Click());
    }

    /// <summary>
    /// An arrow counts as shown when the single Button image anchored at that point is active.
    /// Single fails the test unless exactly one such image exists.
    /// </summary>
    static bool Shown(Vector2 arrow) => Resources.FindObjectsOfTypeAll<RawImage>()
        .Single(image => image.name == "Button" && image.rectTransform.anchoredPosition.Equals(arrow)).gameObject.activeSelf;

    static void Click(ReactionPanel panel, Vector2 point)
    {
        // The ray starts 0.5 back along the panel's forward from the point's world position and
        // travels forward, from the side that takes hits.
        panel.Point(new Ray(Host.PanelPoint(point) - Host.Gallery().forward * .5f, Host.Gallery().forward));
        panel.Click();
    }
}
