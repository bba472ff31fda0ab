/*
 * Tests for the "Reaction gifs" item on the game's radial popup menu. The mod adds one item to the
 * home page and overlays its own RawImage icon on the item's view, hiding the native icon only
 * while that view renders this item. Choosing the item waits for the popup to close before opening
 * the gallery in front of the player's head. When the UI rig is rebuilt, the item moves to the new
 * page at the first free direction, and unloading removes both the item and the overlay.
 */
using BoneLib;
using Example;
using Il2CppSLZ.Bonelab;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Reacty.Tests;

public class RadialMenuTests : ModRun
{
    /// <summary>
    /// The overlay is found by its object name across all loaded objects, so null means it has been
    /// destroyed.
    /// </summary>
    static RawImage ReactyIcon() => Resources.FindObjectsOfTypeAll<RawImage>().SingleOrDefault(image => image.name == "Reacty radial icon");

    [Fact]
    public void ChoosingTheMenuItemOpensTheGalleryAfterThePopupCloses()
    {
        var item = Assert.Single(Ui.popUpMenu.radialPageView.m_HomePage.items);
        Assert.Equal("Reaction gifs", item.name);
        Ui.popUpMenu.Activate();
        var view = Ui.popUpMenu.radialPageView.Views[(int)item.direction];
        Assert.Same(view, ReactyIcon().GetComponentInParent<PageItemView>());
        Assert.Equal("Icons.reacty.png", ReactyIcon().texture.name);
        // The native icon of the chosen view is hidden so that only the overlay shows.
        Assert.False(view.icon.gameObject.activeSelf);

        Ui.popUpMenu.Choose(item.direction);
        Assert.False(Ui.popUpMenu.isActive);
        // Input waits while the popup is open again.
        Ui.popUpMenu.Activate();
        // The gallery does not open while the popup is active again, even after the item was
        // chosen.
        Host.Frames(Mod, .1f);
        Assert.Null(Host.Gallery());
        Ui.popUpMenu.Deactivate();
        Host.Frames(Mod, .1f);
        Assert.Equal("All", Host.Label(Host.Heading));
        var ahead = Host.Gallery().position - Player.Head.position;
        // The gallery opens 1.08 units ahead of the head on z, within three decimal places.
        Assert.Equal(1.08f, ahead.z, 3);
        Assert.Equal("Reaction gifs loaded - made by DranoNor", Assert.Single(Messages));
    }

    [Fact]
    public void TheItemTakesTheFirstFreeDirectionButThree()
    {
        var oldPage = Ui.popUpMenu.radialPageView.m_HomePage;
        var rebuilt = UIRig.Create();
        var page = rebuilt.popUpMenu.radialPageView.m_HomePage;
        page.items.Add(new PageItem("Zero", PageItem.Directions.North, () => { }));
        page.items.Add(new PageItem("One", PageItem.Directions.NorthEast, () => { }));
        Hooking.OnUIRigCreated();
        Host.Frames(Mod, .1f);
        // Rebuilding takes the item off the old rig's page before adding it to the new one.
        Assert.Empty(oldPage.items);
        // North and NorthEast are taken, so the first free direction is East.
        Assert.Equal(PageItem.Directions.East, page.items.Single(item => item.name == "Reaction gifs").direction);

        var full = UIRig.Create();
        // Every direction except the one with value 3 is filled, and value 3 is never used, so no
        // slot is left.
        foreach (var direction in Enum.GetValues<PageItem.Directions>().Where(direction => (int)direction != 3))
            full.popUpMenu.radialPageView.m_HomePage.items.Add(new PageItem(direction.ToString(), direction, () => { }));
        Hooking.OnUIRigCreated();
        Host.Frames(Mod, 2);
        // The count stays at 7 because the item is not added anywhere.
        Assert.Equal(7, full.popUpMenu.radialPageView.m_HomePage.items.Count);
        // The item also stays off the earlier page once the newer rig has no room.
        Assert.DoesNotContain(page.items, item => item.name == "Reaction gifs");
    }

    [Fact]
    public void TheIconLeavesAViewThatRendersAnotherItem()
    {
        var view = Ui.popUpMenu.radialPageView.Views[(int)MenuItem.direction];
        view.Render(MenuItem, PageItemView.SegmentType.Outer);
        Assert.True(ReactyIcon().gameObject.activeSelf);

        // The same view rendering another item hides the overlay and gives the native icon back.
        view.Render(new PageItem("Other", MenuItem.direction, () => { }), PageItemView.SegmentType.Outer);
        Assert.False(ReactyIcon().gameObject.activeSelf);
        Assert.True(view.icon.gameObject.activeSelf);

        view.Render(MenuItem, PageItemView.SegmentType.Outer);
        Unload();
        // Unloading while the overlay is showing restores the native icon.
        Assert.True(view.icon.gameObject.activeSelf);
        Assert.Null(ReactyIcon());
        Assert.Empty(Ui.popUpMenu.radialPageView.m_HomePage.items);
    }

    [Fact]
    public void DisposingAnOlderIconLeavesANewerOneHooked()
    {
        var item = MenuItem;
        // A second NativeRadialIcon shares the mod's Harmony instance and is disposed at the end
        // of the test.
        using var newer = new NativeRadialIcon(Mod.HarmonyInstance) { Item = item };
        Unload();
        // Rendering after the older icon is gone still shows the overlay, so disposing one icon
        // does not remove the newer icon's patches.
        Ui.popUpMenu.radialPageView.Views[(int)item.direction].Render(item, PageItemView.SegmentType.Outer);
        Assert.True(ReactyIcon().gameObject.activeSelf);
    }
}
