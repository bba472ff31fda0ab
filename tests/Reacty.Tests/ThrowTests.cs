/*
 * Tests for throwing reactions and spawning download cylinders, offline and in a Fusion lobby. A
 * pull on a gallery tile spawns a pooled prop in front of the player, moving forward, and it
 * returns to the pool after about 7.5 s. Walls limit the start point and the speed, and a throw is
 * refused with a status message when there is no room, the crate is missing, too many reactions
 * are live or Fusion is not ready. Each joining player gets a far-off cylinder after a countdown.
 * A level load and an unload reset what the mod tracks.
 */
using BoneLib;
using Example;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.RPC;
using LabFusion.Scene;
using UnityEngine;
using Xunit;

namespace Reacty.Tests;

public class ThrowTests : ModRun
{
    const string Download = "Download for everyone";

    static Poolee LastProp() => Resources.FindObjectsOfTypeAll<Poolee>().LastOrDefault();
    /// <summary>
    /// Only cylinders out of the pool count, so one that returned to the pool is treated as gone.
    /// </summary>
    static Poolee[] Cylinders() => Resources.FindObjectsOfTypeAll<Poolee>().Where(prop => prop.name == Host.DownloadCylinder && !prop.IsInPool).ToArray();

    // A wide wall whose near face is that far ahead of the throw's start, 0.14 more than the clear travel.
    static BoxCollider Wall(float travel, int layer = 0)
    {
        var wall = new GameObject("Wall") { layer = layer }.AddComponent<BoxCollider>();
        // The box is 1 deep, so its centre sits 0.5 past the near face.
        wall.center = new Vector3(0, 1.44f, travel + .14f + .5f);
        wall.size = new Vector3(4, 4, 1);
        return wall;
    }

    [Fact]
    public void AThrownReactionFliesAndFades()
    {
        OpenGallery();
        Host.Pull(Mod, Host.FirstTile);
        var prop = LastProp();
        Assert.Equal("Quillmark.Reacty.Spawnable.FlamingoWave", prop.name);
        // With nothing in the way, the prop starts 0.7 ahead and moves at 2.2 along z.
        Assert.Equal(2.2f, prop.GetComponent<Rigidbody>().velocity.z, 4);
        Assert.Equal(.7f, prop.transform.position.z, 4);
        Assert.Null(Host.Gallery());
        Host.Frames(Mod, 7.4f);
        // The prop is still out at 7.4 s and back in the pool by 7.7 s.
        Assert.False(prop.IsInPool);
        Host.Frames(Mod, .3f);
        Assert.True(prop.IsInPool);
    }

    [Fact]
    public void ALobbyThrowIsAnOwnedEntityDespawnedThroughFusion()
    {
        NetworkInfo.Join("Tester");
        OpenGallery();
        Host.Pull(Mod, Host.FirstTile);
        var prop = LastProp();
        // In a lobby the prop is wrapped as a Fusion network entity, and the despawn unregisters
        // it.
        var entity = PooleeExtender.Cache.Get(prop);
        Assert.True(entity.IsRegistered);
        Assert.Equal(2.2f, prop.GetComponent<Rigidbody>().velocity.z, 4);
        Host.Frames(Mod, 7.7f);
        Assert.False(entity.IsRegistered);
        Assert.True(prop.IsInPool);

        // A prop the server keeps for itself is despawned, not left in the level.
        NetworkAssetSpawner.GrantsOwnership = false;
        OpenGallery();
        Host.Pull(Mod, Host.FirstTile);
        Assert.Equal("Fusion did not grant prop ownership.", Status);
        // When ownership is refused, the prop goes back to the pool at once.
        Assert.True(LastProp().IsInPool);
    }

    [Fact]
    public void DownloadForEveryoneSpawnsACylinderAheadOfTheChest()
    {
        OpenGallery();
        Host.Pull(Mod, Download);
        Assert.Equal("Join a Fusion lobby first.", Status);
        NetworkInfo.Join("Tester");
        NetworkSceneManager.IsLevelNetworked = false;
        Host.Pull(Mod, Download);
        Assert.Equal("Wait for Fusion to finish loading.", Status);
        NetworkSceneManager.IsLevelNetworked = true;
        Host.Pull(Mod, Download);
        Assert.Equal("Download cylinder requested.", Status);
        var cylinder = Assert.Single(Cylinders());
        // The cylinder appears at (0, 1.3, 2) in front of the player's chest.
        Assert.Equal((0f, 1.3f, 2f), (cylinder.transform.position.x, cylinder.transform.position.y, cylinder.transform.position.z));
        Host.Pull(Mod, Download);
        // A second request while one cylinder is out does not add another.
        Assert.Single(Cylinders());
        Host.Frames(Mod, 10.5f);
        Assert.True(cylinder.IsInPool);

        // Installing an empty pallet removes the cylinder's crate, so the request is refused.
        AssetWarehouse.InstallPallet([]);
        Host.Pull(Mod, Download);
        Assert.Equal("Install the updated reaction GIF pallet.", Status);
    }

    [Fact]
    public void AJoiningPlayerGetsACylinderFifteenSecondsAfterTheyAreReady()
    {
        NetworkInfo.Join("Tester");
        var guest = PlayerIDManager.Add("Guest");
        Host.Frames(Mod, 10);
        // Loading restarts the countdown.
        guest.Metadata.Metadata.TrySetMetadata("Loading", "True");
        Host.Frames(Mod, 1);
        guest.Metadata.Metadata.TrySetMetadata("Loading", "False");
        // Readiness is checked every 0.5 s, so the cylinder comes 15 to 16 s after.
        Host.Frames(Mod, 14.5f);
        Assert.Empty(Cylinders());
        Host.Frames(Mod, 1.6f);
        var cylinder = Assert.Single(Cylinders());
        // Cylinders for joining players appear at (2000, 20, 2000), far from the play area.
        Assert.Equal((2000f, 20f, 2000f), (cylinder.transform.position.x, cylinder.transform.position.y, cylinder.transform.position.z));

        // A player who is not ready within 600 s is dropped.
        var late = PlayerIDManager.Add("Late");
        late.Metadata.Metadata.TrySetMetadata("Loading", "True");
        Host.Frames(Mod, 600);
        late.Metadata.Metadata.TrySetMetadata("Loading", "False");
        // After 600 s of loading the player is dropped, so becoming ready later brings no cylinder
        // even after 16 s.
        Host.Frames(Mod, 16);
        Assert.Empty(Cylinders());
    }

    [Fact]
    public void ClearSpaceSetsTheStartAndSpeed()
    {
        // The player's own rig and layer 2 don't block.
        Wall(.1f).transform.SetParent(Player.RigManager.transform, false);
        // Only the wall at travel 1 blocks, so its near face is 1.14 ahead.
        Wall(.1f, layer: 2);
        Wall(1);
        OpenGallery();
        Host.Pull(Mod, Host.FirstTile);
        var prop = LastProp();
        // That wall pulls the start back from 0.7 to 0.65 and the speed down from 2.2 to 0.2875.
        Assert.Equal(.65f, prop.transform.position.z, 4);
        Assert.Equal(.2875f, prop.GetComponent<Rigidbody>().velocity.z, 4);
    }

    [Fact]
    public void ThrowsAreRefusedWithAReason()
    {
        OpenGallery();
        // A wall at travel 0.4 leaves too little room, so the throw is refused.
        var wall = Wall(.4f);
        Host.Pull(Mod, Host.FirstTile);
        Assert.Equal("Step back to give it room.", Status);
        UnityEngine.Object.Destroy(wall.gameObject);

        // On the next page, the last reaction's crate is not installed.
        Host.Pull(Mod, new Vector2(178, -206));
        Host.Pull(Mod, Host.FirstTile + new Vector2(119, 0));
        Assert.Equal("This reaction needs the full reaction GIF pallet.", Status);

        // Four throws 1.2 s apart stay live together, and a fifth throw is refused until one
        // fades.
        for (int thrown = 0; thrown < 4; thrown++)
        {
            Host.Pull(Mod, Host.FirstTile);
            // Inside 1.2 s of a throw another pull is ignored.
            OpenGallery();
            Host.Pull(Mod, Host.FirstTile);
            Assert.NotNull(Host.Gallery());
            Host.Frames(Mod, 1.2f);
        }
        Host.Pull(Mod, Host.FirstTile);
        Assert.Equal("Wait for a reaction to fade.", Status);

        NetworkInfo.Join("Tester");
        NetworkSceneManager.IsLevelNetworked = false;
        // After 7.6 s the earlier throws have faded, so the next refusal can only come from the
        // level not being networked.
        Host.Frames(Mod, 7.6f);
        Host.Pull(Mod, Host.FirstTile);
        Assert.Equal("Wait for Fusion to finish loading.", Status);
    }

    [Fact]
    public void ResetsDropWhatIsTracked()
    {
        NetworkInfo.Join("Tester");
        PlayerIDManager.Add("Guest");
        Host.Frames(Mod, 10);
        OpenGallery();
        Host.Pull(Mod, Host.FirstTile);
        var dropped = LastProp();
        OpenGallery();
        // A level load closes the gallery and stops tracking the prop, so it is not returned to
        // the pool later.
        Hooking.OnLevelLoading(default);
        Assert.Null(Host.Gallery());
        Host.Frames(Mod, 14.5f);
        Assert.False(dropped.IsInPool);
        Assert.Empty(Cylinders());
        // The load restarted the guest's countdown, so the cylinder comes 15 to 16 s after the
        // load and not after the join.
        Host.Frames(Mod, 1.6f);
        Assert.Single(Cylinders());

        OpenGallery();
        Host.Pull(Mod, Host.FirstTile);
        var live = LastProp();
        Unload();
        // Unloading returns the tracked prop and the cylinder to the pool.
        Assert.True(live.IsInPool);
        Assert.Empty(Cylinders());
    }
}
