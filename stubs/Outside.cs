// Stand-ins for outside SDKs: Facebook (FB), Swrve, UTNotifications and the native popup (MNPopup). They record and print
// what they are asked; a popup waits for the host or a test to press one of its buttons by its label.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Facebook.Unity
{
    public static class AppEventName
    {
        public const string AchievedLevel = "fb_mobile_level_achieved";
    }

    public static class FB
    {
        public static readonly List<string> loggedEvents = new List<string>();

        /// <summary>
        /// The valueToSum argument is ignored here, while the Facebook SDK sends it along with the
        /// event.
        /// </summary>
        public static void LogAppEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null)
        {
            string text = logEvent + (parameters == null ? string.Empty : " " + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)));
            loggedEvents.Add(text);
            Debug.Log("[FB] " + text);
        }

        static FB()
        {
            PlayerLoop.onReset += () => loggedEvents.Clear();
        }
    }
}

namespace Five.Module.Launcher
{
    public static class SwrveLauncher
    {
        public static bool IsSDKInitialized => true;
    }
}

public class SwrveSDK
{
    public void SendQueuedEvents() => Debug.Log("[Swrve] queued events sent");
}

public class SwrveComponent
{
    public static SwrveComponent Instance { get; } = new SwrveComponent();
    public SwrveSDK SDK { get; } = new SwrveSDK();
}

namespace UTNotifications
{
    public class Manager
    {
        public static Manager Instance { get; private set; } = new Manager();

        public readonly List<string> scheduled = new List<string>();

        public bool Initialized { get; private set; }

        public bool Initialize(bool willHandleReceivedNotifications, int startId = 0, bool incrementalId = false)
        {
            Initialized = true;
            return true;
        }

        public void ScheduleNotification(DateTime triggerDateTime, string title, string text, int id)
        {
            scheduled.Add(triggerDateTime.ToString("u") + " " + title + ": " + text);
            Debug.Log("[Notification] scheduled at " + triggerDateTime.ToString("u") + ": " + title + ": " + text);
        }

        public void CancelAllNotifications()
        {
            scheduled.Clear();
            Debug.Log("[Notification] all cancelled");
        }

        public void HideAllNotifications() => Debug.Log("[Notification] all hidden");

        static Manager()
        {
            PlayerLoop.onReset += () => Instance = new Manager();
        }
    }
}

public class MNPopup
{
    /// <summary>Popups shown and not yet answered, the newest last.</summary>
    public static readonly List<MNPopup> open = new List<MNPopup>();

    readonly List<(string label, Action action)> actions = new List<(string, Action)>();

    public string title { get; }
    public string message { get; }
    public IEnumerable<string> labels => actions.Select(a => a.label);

    public MNPopup(string title, string message)
    {
        this.title = title;
        this.message = message;
    }

    public void AddAction(string label, Action action) => actions.Add((label, action));

    public void Show()
    {
        open.Add(this);
        Debug.Log("[Popup] " + title + ": " + message + " " + string.Join(" ", labels.Select(l => "[" + l + "]")));
    }

    /// <summary>Presses the button of the newest open popup that has it; false when none has.</summary>
    public static bool Press(string label)
    {
        for (int i = open.Count - 1; i >= 0; i--)
        {
            var popup = open[i];
            var match = popup.actions.FirstOrDefault(a => string.Equals(a.label, label, StringComparison.OrdinalIgnoreCase));
            if (match.label == null) continue;
            open.RemoveAt(i);
            Debug.Log("[Popup] pressed " + match.label);
            try
            {
                match.action?.Invoke();
            }
            catch (Exception e)
            {
                PlayerLoop.LogException(e);
            }
            return true;
        }
        return false;
    }

    static MNPopup()
    {
        PlayerLoop.onReset += () => open.Clear();
    }
}
