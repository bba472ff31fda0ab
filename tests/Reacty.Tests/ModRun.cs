using BoneLib;
using BoneLib.Notifications;
using Example;
using Il2CppSLZ.Bonelab;
using LabFusion.Network;
using LabFusion.RPC;
using LabFusion.Scene;
using MelonLoader;
using MelonLoader.Utils;
using PhasePosePlayback;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Reacty.Tests;

// A fresh host with the player in it and Reacty loaded, unloaded afterwards. The host's state is
// static, as the game's is, so tests run one at a time.
public abstract class ModRun : IDisposable
{
    protected readonly string UserData = Directory.CreateTempSubdirectory("reacty").FullName;
    protected MelonMod Mod;
    protected readonly UIRig Ui;

    protected ModRun()
    {
        MelonEnvironment.UserDataDirectory = UserData;
        if (NetworkInfo.HasServer) NetworkInfo.Disconnect();
        FusionSceneManager.Loading = false;
        NetworkAssetSpawner.GrantsOwnership = true;
        Notifier.Sent.Clear();
        // Once-per-process notices start unshown for each test.
        typeof(ReactyMod).GetField("_welcomeShown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);
        CreatorNotice.Register(CreatorNotice.ShownKey, false);
        CreatorNotice.Register(CreatorNotice.SimplePosesKey, false);
        Host.InstallPallet();
        Host.GiveRig();
        Ui = UIRig.Create();
        Mod = Host.LoadMod();
        Hooking.OnUIRigCreated?.Invoke();
        Host.Frames(Mod, .1f);
    }

    protected PageItem MenuItem => Ui.popUpMenu.radialPageView.m_HomePage.items.Find(item => item.name == "Reaction gifs");

    // Opens the radial popup, chooses "Reaction gifs" and lets the gallery open.
    protected void OpenGallery()
    {
        Ui.popUpMenu.Activate();
        Ui.popUpMenu.Choose(MenuItem.direction);
        Host.Frames(Mod, .1f);
    }

    protected string Status => Host.Label(Host.Status);
    protected IEnumerable<string> Messages => Notifier.Sent.Select(notification => notification.Message);

    // Unloads the mod once; Dispose skips a mod that a test already unloaded.
    protected void Unload()
    {
        Mod.OnDeinitializeMelon();
        Mod = null;
    }

    public void Dispose()
    {
        Mod?.OnDeinitializeMelon();
        foreach (var wall in Resources.FindObjectsOfTypeAll<BoxCollider>()) UnityEngine.Object.Destroy(wall.gameObject);
        Directory.Delete(UserData, true);
    }
}
