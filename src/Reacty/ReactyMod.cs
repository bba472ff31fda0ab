/*
 * Runs a MelonLoader mod that lets the player open a panel and throw reaction props, spawned
 * through Fusion in a lobby and locally otherwise. OnUpdate drives it each frame: it advances the
 * creator-presence metadata exchange, the download cylinders for joining players, launch timeouts
 * and prop expiry, then places a radial menu item and handles pointing, clicking and closing on
 * the panel. Launches and cylinder spawns finish in callbacks that compare a captured request id
 * or generation with the current value, and stale results are released through Discard. Reset, run
 * on level loads and disconnects, bumps both counters, clears the tracking lists and closes the
 * panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BoneLib;
using BoneLib.Notifications;
using Il2CppCysharp.Threading.Tasks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Marrow;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.RPC;
using LabFusion.Scene;
using LabFusion.SDK.Metadata;
using LabFusion.Utilities;
using MelonLoader;
using MelonLoader.Utils;
using PhasePosePlayback;
using UnityEngine;

[assembly: MelonInfo(typeof(Reacty.ReactyMod), "Reacty", Reacty.ReactyMod.Version, "DranoNor")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace Reacty
{
    /// <summary>
    /// One instance holds all state. Hook callbacks, spawn callbacks and OnUpdate read and write
    /// the same fields, so the id, generation and _disposed checks are what keep late callbacks
    /// from acting on newer state.
    /// </summary>
    public sealed class ReactyMod : MelonMod
    {
        internal const string Version = "1.0.2";
        private const string DisplayName = "Reaction gifs";
        /// <summary>
        /// Drag turns spare distance into launch speed, LaunchSpeed caps that speed, and
        /// ReleaseAfter is the number of seconds before a thrown prop is released. Launch shows a
        /// worked example.
        /// </summary>
        const float Drag = 1.15f, LaunchSpeed = 2.2f, ReleaseAfter = 7.55f;
        /// <summary>
        /// Caps how many thrown props _live may hold at once. It is also the initial capacity of
        /// that list.
        /// </summary>
        const int MaxActive = 4;
        /// <summary>
        /// Static, so the welcome note shows at most once per process. It is set from Notify's
        /// result, so a failed send is tried again on the next open.
        /// </summary>
        static bool _welcomeShown;
        ReactionGallery _gallery;
        NativeRadialIcon _radialIcon;
        ReactionPanel _panel;
        /// <summary>
        /// Loading() is called whenever the local player is not ready or the state resets.
        /// Ready(now) is called on each ready tick, and DeveloperDue gates the one-time developer
        /// notice.
        /// </summary>
        readonly PresenceRules _creatorReadiness = new();
        /// <summary>
        /// Compared by reference. A new PlayerID object for the local player resets presence state
        /// before it is adopted.
        /// </summary>
        PlayerID _creditsLocalPlayer;
        /// <summary>
        /// Check runs at most every 0.5 s, or every 5 s after an exception. Publishing runs at most
        /// every 5 s.
        /// </summary>
        float _nextCreditsCheck, _nextCreditsPublish;
        Page _nativeHomePage;
        PageItem _nativeMenuItem;
        float _nextMenuRegistration;
        /// <summary>
        /// Set by the radial item's action and consumed by OnUpdate only once the popup menu is no
        /// longer active.
        /// </summary>
        bool _openRequested;
        /// <summary>
        /// True from a launch until its callback, an error, the 6 s timeout or a reset.
        /// </summary>
        bool _pending;
        bool _disposed;
        float _requestDeadline;
        float _nextLaunch;
        /// <summary>
        /// Incremented by each launch, by the timeout and by Reset. A callback carrying an older
        /// value is treated as stale.
        /// </summary>
        int _requestId;
        const string DeveloperChallengeKey = "SimplePoses.OrrinChallenge";
        const string DeveloperReceiptKey = "SimplePoses.OrrinReceipt";
        /// <summary>
        /// A random value per process of the form "1|" followed by 32 hex digits, which is 34
        /// characters and matches the format that PreparePresenceReceipt accepts.
        /// </summary>
        static readonly string DeveloperChallenge = $"1|{Guid.NewGuid().ToString("N")}";
        /// <summary>
        /// Static set of PlatformIDs already announced, so each player is announced at most once
        /// per process.
        /// </summary>
        static readonly HashSet<string> _presenceReceiptNotices = new(StringComparer.Ordinal);
        PlayerID _receiptDeveloper;
        /// <summary>
        /// Null means no receipt is pending. Otherwise it holds the developer challenge to echo
        /// back.
        /// </summary>
        string _receiptValue;
        int _receiptAttempts;
        float _receiptRetryAt;
        /// <summary>
        /// Returns true only if Notifier.Send did not throw. Callers use the result to record that
        /// something was shown.
        /// </summary>
        bool Notify(string message, float seconds)
        {
            try
            {
                Notifier.Send(new Notification
                {
                    Title = DisplayName,
                    Message = message,
                    PopupLength = seconds,
                    ShowTitleOnPopup = true,
                    Type = NotificationType.Information
                });
                return true;
            }
            catch (Exception ex)
            {
                LoggerInstance.Warning("Reacty notification: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Throttled to every 0.5 s. Once the local player is fully ready it republishes the
        /// presence value, retries any pending receipt, then scans remote players. A developer
        /// observes receipts, while other players show the developer notice at most once and then
        /// queue a receipt.
        /// </summary>
        void UpdateCreatorPresence(float now)
        {
            if (now < _nextCreditsCheck) return;
            _nextCreditsCheck = now + .5f;
            // While CreatorNotice has SimplePosesKey registered, none of this runs.
            if (CreatorNotice.IsRegistered(CreatorNotice.SimplePosesKey)) return;
            if (!NetworkInfo.HasServer) return;
            try
            {
                PlayerID localPlayer = PlayerIDManager.LocalID;
                // A changed PlayerID object clears readiness and any pending receipt before the
                // new one is tracked.
                if (!ReferenceEquals(localPlayer, _creditsLocalPlayer))
                {
                    ResetCreatorPresence();
                    _creditsLocalPlayer = localPlayer;
                }
                // Any unmet condition puts readiness back to Loading, so DeveloperDue later counts
                // from a fresh Ready.
                if (localPlayer is null ||
                    !localPlayer.IsValid ||
                    !localPlayer.Metadata.IsValid ||
                    localPlayer.Metadata.Loading.GetValue() ||
                    !Player.RigManager ||
                    !Player.Head ||
                    !NetworkSceneManager.IsLevelNetworked ||
                    FusionSceneManager.IsLoading())
                {
                    _creatorReadiness.Loading();
                    return;
                }
                _creatorReadiness.Ready(now);
                // Each value is written only when it differs from what is already stored, so an
                // unchanged value is not set again every 5 s.
                if (now >= _nextCreditsPublish && LocalPlayer.Metadata.IsValid)
                {
                    _nextCreditsPublish = now + 5f;
                    string presence = "1|" + Version;
                    NetworkMetadata metadata = LocalPlayer.Metadata.Metadata;
                    if (metadata.GetMetadata(CreatorNotice.ReactyPresence) != presence)
                        metadata.TrySetMetadata(CreatorNotice.ReactyPresence, presence);
                    PublishDeveloperChallenge();
                }
                // Runs on every ready tick rather than only on publish ticks; its own 2 s retry
                // timer limits it.
                UpdatePendingPresenceReceipt(now);
                bool localIsDeveloper = PresenceRules.IsDeveloper(localPlayer.Metadata.Username.GetValueOrEmpty());
                // A non-developer stops scanning once ShownKey is registered. A developer keeps
                // scanning so receipts from later players are still seen.
                if (!localIsDeveloper && CreatorNotice.IsRegistered(CreatorNotice.ShownKey)) return;
                foreach (PlayerID id in PlayerIDManager.PlayerIDs)
                {
                    if (id is null || id.IsMe || !id.IsValid || !id.Metadata.IsValid || id.Metadata.Loading.GetValue()) continue;
                    NetworkMetadata idMetadata = id.Metadata.Metadata;
                    // Either presence key counts, so players running only the other mod are
                    // matched too.
                    if (!PresenceRules.Compatible(idMetadata.GetMetadata(CreatorNotice.ReactyPresence)) &&
                        !PresenceRules.Compatible(idMetadata.GetMetadata("SimplePoses.Presence"))) continue;
                    if (!NetworkPlayerManager.TryGetPlayer(id.SmallID, out NetworkPlayer networkPlayer) || !networkPlayer.HasRig)
                        continue;
                    if (localIsDeveloper)
                    {
                        ObservePresenceReceipt(id);
                        continue;
                    }
                    if (!PresenceRules.IsDeveloper(id.Metadata.Username.GetValueOrEmpty()))
                        continue;
                    // Each break ends the scan, so at most one developer notice is attempted per
                    // tick.
                    if (!_creatorReadiness.DeveloperDue(now, true, false))
                        break;
                    if (!CreatorNotice.TryShow("Reacty", Notify, DisplayName)) break;
                    _creatorReadiness.MarkDeveloperShown();
                    // Only after the notice was shown does this player queue a receipt for that
                    // developer.
                    PreparePresenceReceipt(id, now);
                    break;
                }
            }
            catch (Exception ex)
            {
                // Any exception backs the next check off to 5 s instead of 0.5 s.
                _nextCreditsCheck = now + 5f;
                LoggerInstance.Warning("Reacty creator presence: " + ex.Message);
            }
        }
        /// <summary>
        /// Clears readiness, forgets the local player so the next tick re-adopts it, makes the next
        /// ready tick publish at once, and drops any pending receipt.
        /// </summary>
        void ResetCreatorPresence()
        {
            _creatorReadiness.Loading();
            _creditsLocalPlayer = null;
            _nextCreditsPublish = 0f;
            ClearPendingPresenceReceipt();
        }

        /// <summary>
        /// Unregisters ReactyKey and removes this mod's presence key. The shared challenge and
        /// receipt keys are left in place while SimplePosesKey is registered.
        /// </summary>
        void RemoveCreatorPresence()
        {
            CreatorNotice.Register(CreatorNotice.ReactyKey, false);
            if (!NetworkInfo.HasServer || !LocalPlayer.Metadata.IsValid) return;
            NetworkMetadata metadata = LocalPlayer.Metadata.Metadata;
            metadata.TryRemoveMetadata(CreatorNotice.ReactyPresence);
            if (CreatorNotice.IsRegistered(CreatorNotice.SimplePosesKey)) return;
            metadata.TryRemoveMetadata(DeveloperChallengeKey);
            metadata.TryRemoveMetadata(DeveloperReceiptKey);
        }

        /// <summary>
        /// One per joined player. Expires is 600 s after queueing. ReadyAt stays null until both
        /// sides are ready, is then set 15 s ahead, and goes back to null whenever readiness is
        /// lost.
        /// </summary>
        sealed class JoinDownload(PlayerID player, float expires)
        {
            internal PlayerID Player { get; } = player;
            internal float Expires { get; } = expires;
            internal float? ReadyAt { get; set; }
        }

        /// <summary>
        /// Join cylinders are spawned at this offset from the local rig: 2000 m along x and z and
        /// 20 m up.
        /// </summary>
        static readonly Vector3 RemoteDownloadOffset = new(2000f, 20f, 2000f);
        const string DownloadBarcode = "Orrin.Reacty.Spawnable.DownloadCylinder";
        readonly List<JoinDownload> _joinDownloads = [];
        readonly List<LiveReaction> _downloadCylinders = [];
        float _nextDownloadCheck, _nextManualDownload;
        int _downloadGeneration;
        /// <summary>
        /// Ignores null, the local player, offline play and players already queued (matched by
        /// reference).
        /// </summary>
        void QueueJoinDownload(PlayerID player)
        {
            if (player is null || player.IsMe || !NetworkInfo.HasServer) return;
            if (_joinDownloads.Exists(job => ReferenceEquals(job.Player, player))) return;
            _joinDownloads.Add(new JoinDownload(player, Time.unscaledTime + 600f));
        }
        /// <summary>
        /// Checked every 0.5 s. Cylinders are released 10 s after they spawn. A job fires once the
        /// remote player has been ready for 15 s. For example, a player queued at t=100 and ready
        /// at t=112 gets ReadyAt 127, and a cylinder is sent at the first check at or after 127.
        /// </summary>
        void UpdateDownloads(float now)
        {
            if (_joinDownloads.Count == 0 && _downloadCylinders.Count == 0) return;
            if (now < _nextDownloadCheck) return;
            _nextDownloadCheck = now + .5f;
            // Leaving the lobby drops all jobs and tracked cylinders without calling TryRemove.
            if (!NetworkInfo.HasServer)
            {
                _joinDownloads.Clear();
                _downloadCylinders.Clear();
                return;
            }
            // Walks backwards so RemoveAt does not skip the next element.
            for (int i = _downloadCylinders.Count - 1; i >= 0; i--)
            {
                LiveReaction current = _downloadCylinders[i];
                if (now >= current.Expires)
                {
                    _downloadCylinders.RemoveAt(i);
                    TryRemove(current);
                }
            }
            if (_joinDownloads.Count == 0) return;
            RigManager rig = Player.RigManager;
            bool ready = rig && NetworkSceneManager.IsLevelNetworked && !FusionSceneManager.IsLoading();
            bool? spawned = null;
            for (int i = _joinDownloads.Count - 1; i >= 0; i--)
            {
                JoinDownload job = _joinDownloads[i];
                PlayerID player = job.Player;
                // A job is dropped when its player is no longer valid or when its 600 s window has
                // passed.
                if (!player.IsValid || now >= job.Expires)
                {
                    _joinDownloads.RemoveAt(i);
                    continue;
                }
                bool remoteReady = ready && player.Metadata.IsValid && !player.Metadata.Loading.GetValue() &&
                                   NetworkPlayerManager.TryGetPlayer(player.SmallID, out NetworkPlayer networkPlayer) &&
                                   networkPlayer.HasRig;
                if (!remoteReady)
                {
                    job.ReadyAt = null;
                    continue;
                }
                // ??= keeps the first ready time, so the 15 s wait restarts only after a tick
                // where the player was not ready.
                job.ReadyAt ??= now + 15f;
                if (now < job.ReadyAt.Value) continue;
                // spawned is evaluated once per pass, so one cylinder serves every job that is due
                // in the same tick. If the send fails, all those jobs stay queued.
                spawned ??= SendDownloadCylinder(rig.transform.position + RemoteDownloadOffset, false);
                if (spawned.Value) _joinDownloads.RemoveAt(i);
            }
            // A failed send backs the next check off to 5 s.
            if (spawned == false) _nextDownloadCheck = now + 5f;
        }
        /// <summary>
        /// Spawns a cylinder 2 m ahead of the player on the horizontal plane, with a 3 s cooldown.
        /// Failures of the preconditions are reported on the panel.
        /// </summary>
        void RequestManualDownload()
        {
            if (!NetworkInfo.HasServer)
            {
                _panel?.Status("Join a Fusion lobby first.");
                return;
            }
            RigManager rig = Player.RigManager;
            if (!rig || !NetworkSceneManager.IsLevelNetworked || FusionSceneManager.IsLoading())
            {
                _panel?.Status("Wait for Fusion to finish loading.");
                return;
            }
            float now = Time.unscaledTime;
            if (now < _nextManualDownload) return;
            _nextManualDownload = now + 3f;
            Transform eye = Player.ControllerRig ? Player.ControllerRig.m_head : null;
            // Looking nearly straight up or down leaves almost nothing after projection, so world
            // forward is used instead.
            Vector3 forward = Vector3.ProjectOnPlane(eye ? eye.forward : rig.transform.forward, Vector3.up);
            if (forward.sqrMagnitude < .001f) forward = Vector3.forward;
            Transform chest = rig.physicsRig ? rig.physicsRig.m_chest : null;
            // Origin falls back from the chest, to 0.25 m below the head, to the rig root.
            Vector3 origin = chest ? chest.transform.position : eye ? eye.position - Vector3.up * .25f : rig.transform.position;
            SendDownloadCylinder(origin + forward.normalized * 2f, true);
        }
        /// <summary>
        /// Returns true once the spawn request has been sent, not once the cylinder exists. It
        /// returns false when the crate is missing or the call throws, and status text appears only
        /// for manual requests.
        /// </summary>
        bool SendDownloadCylinder(Vector3 position, bool manual)
        {
            try
            {
                SpawnableCrateReference reference = new();
                reference._barcode = new Barcode { ID = DownloadBarcode };
                // A null crate means the barcode is not in any loaded pallet.
                if (reference.Crate == null)
                {
                    if (manual) _panel?.Status("Install the updated reaction GIF pallet.");
                    return false;
                }
                // The generation is captured now, and Reset increments it. A spawn callback that
                // arrives after a level load, disconnect or unload is therefore never tracked, and
                // its cylinder is released.
                int generation = _downloadGeneration;
                NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
                {
                    Spawnable = new Spawnable { crateRef = reference },
                    Position = position,
                    Rotation = Quaternion.identity,
                    SpawnEffect = false,
                    SpawnCallback = info =>
                    {
                        if (_disposed || generation != _downloadGeneration || !NetworkInfo.HasServer)
                        { Discard(info.Spawned, info.Entity); return; }
                        // The cylinder is tracked for later release only when it has a Poolee and
                        // a registered entity.
                        Poolee pooled = info.Spawned ? info.Spawned.GetComponent<Poolee>() : null;
                        if (!pooled || info.Entity is null || !info.Entity.IsRegistered) return;
                        _downloadCylinders.Add(new LiveReaction(pooled, pooled.ID, info.Entity, info.Entity.ID, Time.unscaledTime + 10f));
                    }
                });
                if (manual) _panel?.Status("Download cylinder requested.");
                return true;
            }
            catch (Exception ex)
            {
                if (manual)
                {
                    LoggerInstance.Warning("Reacty download cylinder: " + ex.Message);
                    _panel?.Status("Could not spawn the download cylinder.");
                }
                return false;
            }
        }
        /// <summary>
        /// The native radial icon is optional, and if it fails to build the text-only button is
        /// used. Every hook subscribed here is removed in OnDeinitializeMelon.
        /// </summary>
        public override void OnLateInitializeMelon()
        {
            try { _radialIcon = new NativeRadialIcon(HarmonyInstance); }
            catch (Exception ex) { LoggerInstance.Warning("Using the text-only Reacty radial button: " + ex.Message); }
            Hooking.OnUIRigCreated += ScheduleMenuRegistration;
            Hooking.OnLevelLoading += LevelLoading;
            MultiplayerHooking.OnDisconnected += Disconnected;
            MultiplayerHooking.OnPlayerJoined += QueueJoinDownload;
            CreatorNotice.Register(CreatorNotice.ReactyKey, true);
        }
        /// <summary>
        /// Drops the current item and zeroes the timer, so the next RegisterNativeMenuItem tries
        /// the new UI rig straight away.
        /// </summary>
        void ScheduleMenuRegistration()
        {
            RemoveNativeMenuItem();
            _nextMenuRegistration = 0f;
        }
        /// <summary>
        /// Retries every second until an item is placed. It builds a bitmask of occupied
        /// directions, starting at 8, so direction 3 is never used. For example, items at 0 and 1
        /// give 8|1|2 = 11, and the first free direction is 2. With all eight taken, nothing is
        /// added.
        /// </summary>
        void RegisterNativeMenuItem(float now)
        {
            if (_nativeMenuItem != null || now < _nextMenuRegistration) return;
            _nextMenuRegistration = now + 1f;
            UIRig ui = UIRig.Instance;
            PopUpMenuView popup = ui ? ui.popUpMenu : null;
            PageView radialPageView = popup ? popup.radialPageView : null;
            Page page = radialPageView ? radialPageView.m_HomePage : null;
            if (page?.items == null) return;
            int occupiedDirections = 8;
            var enumerator = page.items.GetEnumerator();
            while (enumerator.MoveNext())
            {
                PageItem currentItem = enumerator.Current;
                if (currentItem != null) occupiedDirections |= 1 << (int)currentItem.direction;
            }
            for (int direction = 0; direction < 8; ++direction)
            {
                if ((occupiedDirections & (1 << direction)) != 0) continue;
                PageItem item = new(DisplayName, (PageItem.Directions)direction,
                    (Il2CppSystem.Action)(() =>
                    {
                        // The action only closes the popup and raises a flag. OnUpdate opens the
                        // panel once the popup is inactive.
                        if (_disposed || !popup) return;
                        popup.Deactivate();
                        _openRequested = true;
                    }));
                page.items.Add(item);
                _nativeHomePage = page;
                _nativeMenuItem = item;
                if (_radialIcon != null)
                    _radialIcon.Item = item;
                return;
            }
        }
        /// <summary>
        /// Removes the item from the exact page it was added to, then forgets both.
        /// </summary>
        void RemoveNativeMenuItem()
        {
            _radialIcon?.Clear();
            if (_nativeMenuItem != null)
                _nativeHomePage?.items?.Remove(_nativeMenuItem);
            _nativeMenuItem = null;
            _nativeHomePage = null;
        }
        /// <summary>
        /// Order per frame: presence, downloads, launch timeout, prop expiry, then panel input. The
        /// input part is skipped entirely without a rig or controller or while Fusion loads.
        /// </summary>
        public override void OnUpdate()
        {
            float now = Time.unscaledTime;
            UpdateCreatorPresence(now);
            UpdateDownloads(now);
            // Bumping the id makes a late spawn callback for the timed-out request release its
            // prop.
            if (_pending && now >= _requestDeadline)
            {
                _pending = false;
                _requestId++;
                _panel?.Status("Spawn timed out. Try again.");
            }
            // Thrown props are released ReleaseAfter seconds after they were kept.
            for (int i = _live.Count - 1; i >= 0; i--)
                if (now >= _live[i].Expires)
                {
                    LiveReaction record = _live[i];
                    _live.RemoveAt(i);
                    TryRemove(record);
                }
            RigManager rig = Player.RigManager;
            BaseController rightController = Player.RightController;
            // Without a rig or controller, or while loading, the panel is closed and any open
            // request is dropped, and the menu item is not registered.
            if (!rig || !rightController || FusionSceneManager.IsLoading())
            {
                ClosePanel();
                _openRequested = false;
                return;
            }
            RegisterNativeMenuItem(now);
            UIRig ui = UIRig.Instance;
            // While the popup menu is open, the panel neither opens nor reacts to input.
            if (ui && ui.popUpMenu && ui.popUpMenu.isActive) return;
            if (_openRequested)
            {
                _openRequested = false;
                // Closing first means an open request replaces any existing panel rather than
                // stacking a second one.
                ClosePanel();
                OpenPanel();
                return;
            }
            Hand hand = Player.RightHand;
            if (_panel == null || !hand) return;
            if (rightController.GetBButtonDown())
            {
                ClosePanel();
                return;
            }
            Transform aim = hand.transform;
            // The ray starts 8 cm above and 12 cm ahead of the right hand, along the hand's own
            // axes, and points along its forward axis.
            Ray ray = new(aim.position + aim.up * .08f + aim.forward * .12f, aim.forward);
            _panel.Point(ray);
            if (hand.GetIndexButtonDown())
            {
                Reaction selected = _panel.Click();
                // A click launches only when a reaction was hit, nothing is pending and the 1.2 s
                // cooldown has passed.
                if (selected != null && !_pending && now >= _nextLaunch) Launch(rig, selected);
            }
        }
        /// <summary>
        /// Needs the head transform. The gallery is built once, with favorites under
        /// UserData/Reacty, and the panel receives ClosePanel and RequestManualDownload as
        /// callbacks.
        /// </summary>
        void OpenPanel()
        {
            Transform root = Player.ControllerRig ? Player.ControllerRig.m_head : null;
            if (!root) return;
            try
            {
                _gallery ??= new ReactionGallery(Path.Combine(MelonEnvironment.UserDataDirectory, "Reacty", "favorites.json"),
                    message => LoggerInstance.Warning(message));
                _panel = new ReactionPanel(root, _gallery, ClosePanel, RequestManualDownload, "Trigger to throw   ·   B to close", DisplayName);
                if (!_welcomeShown) _welcomeShown = Notify("Reaction gifs loaded - made by DranoNor", 7f);
            }
            catch (Exception ex) { LoggerInstance.Warning("Could not open Reacty: " + ex.Message); }
        }
        void ClosePanel()
        {
            _panel?.Dispose();
            _panel = null;
        }
        readonly List<LiveReaction> _live = new(MaxActive);
        /// <summary>
        /// Refuses at the active limit or while the lobby level is not networked. It aims
        /// horizontally from 16 cm below the head and sphere-casts up to 3 m. For example, a clear
        /// path gives start = min(.7, 1.95) = .7 and speed = min(2.2, 2.2 × 1.15 = 2.53) = 2.2,
        /// while a hit at 1 m gives start .65 and speed .25 × 1.15 ≈ .29.
        /// </summary>
        void Launch(RigManager rig, Reaction reaction)
        {
            if (_live.Count >= MaxActive) { _panel?.Status("Wait for a reaction to fade."); return; }
            if (NetworkInfo.HasServer && !NetworkSceneManager.IsLevelNetworked) { _panel?.Status("Wait for Fusion to finish loading."); return; }
            Transform eye = Player.ControllerRig ? Player.ControllerRig.m_head : null;
            if (!eye) return;
            Vector3 aim = Vector3.ProjectOnPlane(eye.forward, Vector3.up);
            if (aim.sqrMagnitude < .01f) aim = Vector3.ProjectOnPlane(rig.transform.forward, Vector3.up);
            if (aim.sqrMagnitude < .01f) return;
            aim.Normalize();
            Vector3 from = eye.position - Vector3.up * .16f;
            float travel = 3f;
            // The mask ~4 covers every layer except layer 2. Hits on the player's own rig are
            // ignored.
            foreach (RaycastHit hit in Physics.SphereCastAll(from, .14f, aim, travel, ~4, QueryTriggerInteraction.Ignore))
                if (hit.collider && hit.collider.GetComponentInParent<RigManager>() != rig) travel = Mathf.Min(travel, hit.distance);
            // Below 0.42 m there is no room to place the prop, so the throw is refused.
            if (travel < .42f) { _panel?.Status("Step back to give it room."); return; }
            float start = Mathf.Min(.7f, travel * .65f);
            float speed = Mathf.Min(LaunchSpeed, Mathf.Max(0f, travel - start - .1f) * Drag);
            Vector3 position = from + aim * start;
            Vector3 velocity = aim * speed;
            try
            {
                SpawnableCrateReference reference = new();
                reference._barcode = new Barcode { ID = reaction.Barcode };
                // An invalid reference means the barcode is not in an installed pallet.
                if (!reference.IsValid()) { _panel?.Status("This reaction needs the full reaction GIF pallet."); return; }
                Spawnable spawnable = new() { crateRef = reference };
                bool networked = NetworkInfo.HasServer;
                // Each launch gets a new id. A callback whose id no longer matches, because of a
                // timeout, reset or newer launch, only has its prop released in CompleteLaunch.
                int request = ++_requestId;
                _pending = true;
                _nextLaunch = Time.unscaledTime + 1.2f;
                // OnUpdate enforces this 6 s deadline by clearing _pending and bumping the id.
                _requestDeadline = Time.unscaledTime + 6f;
                _panel?.Status("Launching…");
                // In a lobby, Fusion spawns a networked entity. Offline, AssetSpawner spawns
                // locally, and the prop has no entity.
                if (networked)
                {
                    NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
                    {
                        Spawnable = spawnable,
                        Position = position,
                        Rotation = Quaternion.identity,
                        SpawnEffect = false,
                        SpawnCallback = info => CompleteLaunch(request, info.Spawned, info.Entity, velocity, true)
                    });
                }
                else
                {
                    AssetSpawner.Register(spawnable);
                    UniTask<Poolee>.Awaiter awaiter = AssetSpawner.SpawnAsync(spawnable, position, Quaternion.identity,
                        new Il2CppSystem.Nullable<Vector3>(Vector3.zero) { hasValue = false },
                        null, false, new Il2CppSystem.Nullable<int>(0) { hasValue = false }, null, null, null).GetAwaiter();
                    awaiter.OnCompleted((Il2CppSystem.Action)(() =>
                    {
                        try { CompleteLaunch(request, awaiter.GetResult()?.gameObject, null, velocity, false); }
                        catch (Exception ex) { LaunchError(request, ex); }
                    }));
                }
            }
            catch (Exception ex) { LaunchError(_requestId, ex); }
        }
        /// <summary>
        /// A stale callback, whether after dispose, a newer id or a cleared pending flag, has its
        /// prop discarded. A kept prop is added to _live, given its velocity, and the panel closes.
        /// </summary>
        void CompleteLaunch(int request, GameObject root, NetworkEntity entity, Vector3 velocity, bool networked)
        {
            try
            {
                if (_disposed || request != _requestId || !_pending) { Discard(root, entity); return; }
                _pending = false;
                Poolee poolee = root ? root.GetComponent<Poolee>() : null;
                Rigidbody body = root ? root.GetComponent<Rigidbody>() : null;
                if (!poolee || !body) { _panel?.Status("The reaction crate is incomplete."); Discard(root, entity); return; }
                // In a lobby, a prop is kept and thrown only if this client owns its registered
                // entity. Otherwise it is released.
                if (networked && (entity is null || !entity.IsRegistered || !entity.IsOwner))
                { _panel?.Status("Fusion did not grant prop ownership."); Discard(root, entity); return; }
                // Offline props have no entity, so 0 is stored as the entity id.
                _live.Add(new LiveReaction(poolee, poolee.ID, entity, entity != null ? entity.ID : (ushort)0, Time.unscaledTime + ReleaseAfter));
                body.velocity = velocity;
                ClosePanel();
            }
            catch (Exception ex) { LaunchError(request, ex); }
        }
        // A prop that is not kept is released at once, so it neither stays in the level nor
        // escapes the active limit.
        void Discard(GameObject root, NetworkEntity entity)
        {
            Poolee poolee = root ? root.GetComponent<Poolee>() : null;
            if (poolee) TryRemove(new LiveReaction(poolee, poolee.ID, entity, entity != null ? entity.ID : (ushort)0, 0f));
        }
        /// <summary>
        /// Ignores errors from stale requests, so an old failure cannot clear a newer pending
        /// launch.
        /// </summary>
        void LaunchError(int request, Exception ex)
        {
            if (request != _requestId || _disposed) return;
            _pending = false;
            LoggerInstance.Warning("Reacty launch failed: " + ex.Message);
            _panel?.Status("Could not throw reaction.");
        }
        /// <summary>
        /// Does nothing if the Poolee is gone, already pooled, or reused under a new ID. An offline
        /// prop is despawned locally only while there is no server. A networked one is despawned
        /// through Fusion only if its entity still has the same id and is still the one mapped to
        /// that Poolee.
        /// </summary>
        void TryRemove(LiveReaction reaction)
        {
            try
            {
                Poolee poolee = reaction.Pool;
                if (!poolee || poolee.IsInPool || poolee.ID != reaction.PoolId) return;
                if (reaction.Entity is null) { if (!NetworkInfo.HasServer) poolee.Despawn(); return; }
                if (NetworkInfo.HasServer && reaction.Entity.IsRegistered && reaction.Entity.ID == reaction.EntityId &&
                    PooleeExtender.Cache.Get(poolee) == reaction.Entity)
                    NetworkAssetSpawner.Despawn(new NetworkAssetSpawner.DespawnRequestInfo { EntityID = reaction.EntityId, DespawnEffect = false });
            }
            catch (Exception ex) { LoggerInstance.Warning("Reacty cleanup: " + ex.Message); }
        }
        /// <summary>
        /// Load re-registers the menu and resets state. Join jobs are kept, but their 15 s
        /// readiness wait starts over.
        /// </summary>
        void LevelLoading(LevelInfo _)
        {
            ScheduleMenuRegistration();
            Reset();
            foreach (JoinDownload job in _joinDownloads)
                job.ReadyAt = null;
        }
        /// <summary>
        /// The tracking lists are cleared without TryRemove. The counter bumps make any in-flight
        /// launch or cylinder callback discard its prop.
        /// </summary>
        void Reset()
        {
            _requestId++;
            _pending = false;
            _openRequested = false;
            _live.Clear();
            _downloadGeneration++;
            _downloadCylinders.Clear();
            _nextDownloadCheck = _nextManualDownload = 0f;
            ResetCreatorPresence();
            ClosePanel();
        }
        /// <summary>
        /// Unlike a level load, a disconnect also drops all pending join jobs.
        /// </summary>
        void Disconnected()
        {
            _joinDownloads.Clear();
            Reset();
        }
        /// <summary>
        /// _disposed is set first so that late callbacks discard their props. Tracked props are
        /// released before Disconnected clears the lists.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            _disposed = true;
            Hooking.OnUIRigCreated -= ScheduleMenuRegistration;
            RemoveNativeMenuItem();
            _radialIcon?.Dispose();
            Hooking.OnLevelLoading -= LevelLoading;
            MultiplayerHooking.OnDisconnected -= Disconnected;
            MultiplayerHooking.OnPlayerJoined -= QueueJoinDownload;
            try { RemoveCreatorPresence(); }
            catch (Exception ex) { LoggerInstance.Warning("Reacty credits cleanup: " + ex.Message); }
            foreach (LiveReaction record in _live) TryRemove(record);
            foreach (LiveReaction record in _downloadCylinders) TryRemove(record);
            Disconnected();
        }
        /// <summary>
        /// Only a player passing the developer check keeps the challenge key published. Anyone else
        /// removes a leftover one.
        /// </summary>
        void PublishDeveloperChallenge()
        {
            if (!LocalPlayer.Metadata.IsValid) return;
            NetworkMetadata metadata = LocalPlayer.Metadata.Metadata;
            if (PresenceRules.IsDeveloper(LocalPlayer.Metadata.Username.GetValueOrEmpty()))
            {
                if (metadata.GetMetadata(DeveloperChallengeKey) != DeveloperChallenge)
                    metadata.TrySetMetadata(DeveloperChallengeKey, DeveloperChallenge);
            }
            else if (metadata.GetMetadata(DeveloperChallengeKey) != null)
            {
                metadata.TryRemoveMetadata(DeveloperChallengeKey);
            }
        }
        /// <summary>
        /// Accepts only "1|" followed by a 32-digit "N" GUID, 34 characters in total. It then
        /// resets the attempt count and tries once immediately.
        /// </summary>
        void PreparePresenceReceipt(PlayerID developer, float now)
        {
            string challenge = developer?.Metadata.Metadata.GetMetadata(DeveloperChallengeKey);
            if (challenge is not { Length: 34 } || !challenge.StartsWith("1|", StringComparison.Ordinal) ||
                !Guid.TryParseExact(challenge[2..], "N", out _)) return;
            _receiptDeveloper = developer;
            _receiptValue = challenge;
            _receiptAttempts = 0;
            _receiptRetryAt = now;
            UpdatePendingPresenceReceipt(now);
        }
        /// <summary>
        /// Up to three attempts, 2 s apart. It gives up if the lobby, the developer or their
        /// challenge changes. It finishes once the receipt already matches or TrySetMetadata
        /// succeeds.
        /// </summary>
        void UpdatePendingPresenceReceipt(float now)
        {
            if (_receiptValue == null || now < _receiptRetryAt) return;
            PlayerID developer = _receiptDeveloper;
            if (!NetworkInfo.HasServer || developer is null || !developer.IsValid || !developer.Metadata.IsValid ||
                !PresenceRules.IsDeveloper(developer.Metadata.Username.GetValueOrEmpty()) ||
                developer.Metadata.Metadata.GetMetadata(DeveloperChallengeKey) != _receiptValue ||
                !LocalPlayer.Metadata.IsValid || _receiptAttempts >= 3)
            {
                ClearPendingPresenceReceipt();
                return;
            }
            _receiptAttempts++;
            _receiptRetryAt = now + 2f;
            NetworkMetadata metadata = LocalPlayer.Metadata.Metadata;
            if (metadata.GetMetadata(DeveloperReceiptKey) == _receiptValue ||
                metadata.TrySetMetadata(DeveloperReceiptKey, _receiptValue)) ClearPendingPresenceReceipt();
        }
        /// <summary>
        /// Runs on the developer's side. A player whose receipt equals this process's challenge is
        /// announced once per PlatformID, and only a successful notify records them, so a failure
        /// retries on a later scan.
        /// </summary>
        void ObservePresenceReceipt(PlayerID id)
        {
            if (!PresenceRules.IsDeveloper(LocalPlayer.Metadata.Username.GetValueOrEmpty()) ||
                string.IsNullOrEmpty(id.PlatformID) || _presenceReceiptNotices.Contains(id.PlatformID) ||
                id.Metadata.Metadata.GetMetadata(DeveloperReceiptKey) != DeveloperChallenge) return;
            string name = id.Metadata.Nickname.GetValueOrEmpty();
            if (string.IsNullOrWhiteSpace(name))
                name = id.Metadata.Username.GetValueOrEmpty();
            if (string.IsNullOrWhiteSpace(name)) name = "Player";
            // Angle brackets become parentheses and the name is cut to 64 characters before it is
            // shown.
            name = name.Replace('<', '(').Replace('>', ')');
            if (name.Length > 64)
                name = name.Substring(0, 64);
            if (Notify($"{name} has been notified of your presence!", 6f))
                _presenceReceiptNotices.Add(id.PlatformID);
        }
        void ClearPendingPresenceReceipt()
        {
            _receiptDeveloper = null;
            _receiptValue = null;
            _receiptAttempts = 0;
            _receiptRetryAt = 0f;
        }
        /// <summary>
        /// PoolId and EntityId capture identity when the record is made, so TryRemove can tell
        /// whether the Poolee or entity has since been reused. Expires is in unscaled seconds.
        /// </summary>
        private sealed record LiveReaction(Poolee Pool, ulong PoolId, NetworkEntity Entity, ushort EntityId, float Expires);
    }
}
