// Stand-in for BoneLib, the game's modding library: the player's rig, which the host sets, the
// game's hooks, which the host fires, and notifications, printed and kept for the host to read.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static Transform Head { get; set; }
        public static ControllerRig ControllerRig { get; set; }
        public static BaseController RightController { get; set; }
        public static Hand RightHand { get; set; }
    }

    public static class Hooking
    {
        public static Action OnUIRigCreated;
        public static Action<LevelInfo> OnLevelLoading;
    }

    public readonly struct LevelInfo;
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information }

    public sealed class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public float PopupLength { get; set; }
        public bool ShowTitleOnPopup { get; set; }
        public NotificationType Type { get; set; }
    }

    public static class Notifier
    {
        public static readonly List<Notification> Sent = [];

        public static void Send(Notification notification)
        {
            Sent.Add(notification);
            Console.WriteLine($"Notification: {notification.Title}: {notification.Message}");
        }
    }
}
