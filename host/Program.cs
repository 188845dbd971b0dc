// The start: plays the Unity player's part. It loads the Main scene, runs frames, then reads a user's actions from
// standard input, one a line, and prints what the game logs.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Water;

public static class Program
{
    public static int Main(string[] args)
    {
        // The invariant culture is set for new threads and for this one, so parsed and printed
        // numbers such as "2.5" or a Vector2 read the same on every machine.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // With "subscription-server" as the first argument, the process runs only the subscription
        // server and never loads a scene.
        if (args.Length > 0 && args[0] == "subscription-server")
        {
            return Serve();
        }

        Scenes.Register();
        SceneManager.LoadScene("Main");
        PlayerLoop.Run(1f);

        string line;
        // The loop ends when standard input runs out (ReadLine returns null) or when a frame has
        // requested quitting, for example after the "quit" action.
        while (!PlayerLoop.QuitRequested && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with '#' are skipped without being echoed, so a
            // script can carry its own notes.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // Each action is echoed with "> " before it runs, so what the game logs appears under
            // the action that caused it.
            Console.WriteLine("> " + line);
            try
            {
                Execute(line);
            }
            catch (Exception e)
            {
                // Any failure in one action is printed with "?? " and the next line is still read,
                // so one bad line does not end the run.
                Console.WriteLine("?? " + e.Message);
            }
        }
        // When input runs out without a quit, the application is still quit. Skipping the call
        // when a quit is already requested avoids quitting twice.
        if (!PlayerLoop.QuitRequested) Application.Quit();
        return 0;
    }

    static int Serve()
    {
        string setting = Environment.GetEnvironmentVariable("WATER_SUBSCRIPTION_PORT");
        // The port comes from WATER_SUBSCRIPTION_PORT and falls back to 8787 when that variable is
        // unset or empty. A non-numeric value makes int.Parse throw.
        int port = string.IsNullOrEmpty(setting) ? 8787 : int.Parse(setting);
        using var server = new SubscriptionServer(port);
        server.Start();
        Console.WriteLine("subscription server stand-in on http://127.0.0.1:" + port + "/");
        // The main thread blocks indefinitely, so the server keeps serving until the process is
        // stopped.
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>
    /// The first word picks the action and rest is everything after it, trimmed. For example, "wait
    /// 2.5" gives words ["wait","2.5"] and rest "2.5", and "draw 10,20 30,40" gives two points. The
    /// line must be non-empty, which Main ensures.
    /// </summary>
    public static void Execute(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(words[0].Length).Trim();
        switch (words[0])
        {
            case "wait":
                PlayerLoop.Run(float.Parse(rest, CultureInfo.InvariantCulture));
                break;
            case "tap":
                Tap(words[1], words.Length > 2 ? words[2] : null);
                Settle();
                break;
            case "key":
                // The key is named as a KeyCode member, such as "key Escape". Enum.Parse throws on
                // an unknown name, and Main reports that error.
                Input.ReleaseKey((KeyCode)Enum.Parse(typeof(KeyCode), rest));
                Settle();
                break;
            case "draw":
                Draw(words.Skip(1).Select(Point).ToArray());
                break;
            case "popup":
                // Press returns false when no open popup has a button with that label, so the
                // message names the missing label.
                if (!MNPopup.Press(rest)) Console.WriteLine("?? no open popup has a button " + rest);
                Settle();
                break;
            case "pause":
            case "resume":
                // Both words broadcast OnApplicationPause, with true for "pause" and false for
                // "resume".
                PlayerLoop.SendToAll("OnApplicationPause", words[0] == "pause");
                Settle();
                break;
            case "show":
                Show();
                break;
            case "quit":
                Application.Quit();
                break;
            default:
                throw new FormatException("unknown action: " + words[0]);
        }
    }

    /// <summary>
    /// A frame, then more while a fade runs or a scene loads (10 s at most), as a player waits for the screen to settle;
    /// after a load, one more frame so that its objects start.
    /// </summary>
    static void Settle()
    {
        bool loaded = false;
        // The handler only flags that some scene finished loading during the current frame.
        UnityEngine.Events.UnityAction<Scene, LoadSceneMode> onLoaded = (scene, mode) => loaded = true;
        SceneManager.sceneLoaded += onLoaded;
        for (int frames = 0; frames < 600 && !PlayerLoop.QuitRequested; frames++)
        {
            // The flag is reset before each frame so the extra frame runs only after a load in
            // that same frame.
            loaded = false;
            PlayerLoop.Frame();
            if (loaded) PlayerLoop.Frame();
            // The loop stops once nothing is loading and no fade runs. A missing PanelFade counts
            // as no fade.
            if (!PlayerLoop.IsLoading && (PanelFade.Instance == null || !PanelFade.Instance.isFading)) break;
        }
        // Unsubscribing keeps handlers from piling up over repeated calls.
        SceneManager.sceneLoaded -= onLoaded;
    }

    /// <summary>
    /// What a button does: a public method of the game's own component (not a stand-in's) on an active object, or of the
    /// one so named. Its argument is a value, screen point "x,y" for a pointer event, or the name of an object for a
    /// component.
    /// </summary>
    static void Tap(string target, string argument)
    {
        // The target is "Type.Method" or "Type[object].Method". For "LevelItem[3].Select", the
        // last dot splits off "Select", then the bracket gives objectName "3" and typeName
        // "LevelItem". A target without a dot makes Substring throw.
        int dot = target.LastIndexOf('.');
        string typeName = target.Substring(0, dot);
        string methodName = target.Substring(dot + 1);
        string objectName = null;
        int bracket = typeName.IndexOf('[');
        if (bracket > 0)
        {
            objectName = typeName.Substring(bracket + 1).TrimEnd(']');
            typeName = typeName.Substring(0, bracket);
        }

        // The first active component matches when its class or a base class has that simple name,
        // it sits on the named object if one is given, and it comes from AppController's assembly.
        // That excludes components defined outside the game.
        var component = PlayerLoop.All<Component>().FirstOrDefault(c => c.gameObject.activeInHierarchy && Named(c.GetType(), typeName) &&
            (objectName == null || c.gameObject.name == objectName) && c.GetType().Assembly == typeof(AppController).Assembly);
        if (component == null) throw new InvalidOperationException("no active game component " + target.Substring(0, dot) + " to tap");
        // The input check comes after the lookup, so a missing component still throws. Otherwise,
        // disabled input or any open popup makes the tap print its reason and do nothing.
        if (!Hcg.HcgController.Instance.IsInputEnabled || MNPopup.open.Count > 0)
        {
            Console.WriteLine(MNPopup.open.Count > 0 ? "?? a popup is open: press one of its buttons" : "?? input is disabled: the tap does nothing");
            return;
        }

        // An exact name and arity match is tried first: no parameters without an argument, one
        // with. Failing that, a one-parameter PointerEventData handler is accepted, so a pointer
        // method can be tapped with no argument.
        var method = component.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == (argument == null ? 0 : 1))
            ?? component.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(PointerEventData));
        if (method == null) throw new InvalidOperationException(component.GetType().Name + " has no button method " + methodName);

        object[] values = null;
        if (method.GetParameters().Length == 1)
        {
            var type = method.GetParameters()[0].ParameterType;
            if (type == typeof(PointerEventData))
            {
                // Without an argument the pointer goes to the component's own transform position.
                // The mouse is moved there unpressed, and the event carries the same position.
                var position = argument == null ? component.transform.position : (Vector3)Point(argument);
                Input.SetMouse(position, false);
                values = new object[] { new PointerEventData { position = position } };
            }
            else if (typeof(Component).IsAssignableFrom(type))
            {
                // A component parameter is found by object name among active objects. GetComponent
                // gives null when that object lacks the type.
                var named = PlayerLoop.All<Transform>().FirstOrDefault(t => t.gameObject.activeInHierarchy && t.name == argument);
                if (named == null) throw new InvalidOperationException("no active object named " + argument);
                values = new object[] { named.GetComponent(type) };
            }
            else
            {
                // Any other parameter type is converted with the invariant culture, e.g. "3" to
                // int 3. The argument is never null here, because a null argument selects a method
                // with no parameters or with a PointerEventData parameter.
                values = new[] { Convert.ChangeType(argument, type, CultureInfo.InvariantCulture) };
            }
        }
        try
        {
            method.Invoke(component, values);
        }
        catch (TargetInvocationException e)
        {
            // An exception thrown inside the game method is unwrapped and handed to
            // PlayerLoop.LogException, so it surfaces as the game's error rather than as a failed
            // action.
            PlayerLoop.LogException(e.InnerException ?? e);
        }
    }

    static bool Named(Type type, string name)
    {
        // The walk compares simple names up the base-class chain, so a base class name matches
        // every subclass.
        for (; type != null; type = type.BaseType)
            if (type.Name == name) return true;
        return false;
    }

    static Vector2 Point(string text)
    {
        // "x,y" such as "540,960" gives (540, 960). Fewer than two parts throws, and parts after
        // the second are ignored.
        string[] parts = text.Split(',');
        return new Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
    }

    /// <summary>The mouse is held along the screen points, a frame each, then released.</summary>
    public static void Draw(Vector2[] points)
    {
        // Each point is held for one frame, so the number of points sets how many frames the press
        // lasts.
        foreach (var point in points)
        {
            Input.SetMouse(point, true);
            PlayerLoop.Frame();
        }
        // The release happens at the last point, so at least one point is required; an empty list
        // throws here.
        Input.SetMouse(points[points.Length - 1], false);
        Settle();
    }

    static void Show()
    {
        var app = AppController.Instance;
        // Loaded scenes are listed in SceneManager order.
        Console.WriteLine("scenes: " + string.Join(", ", Enumerable.Range(0, SceneManager.sceneCount).Select(i => SceneManager.GetSceneAt(i).name)));
        Console.WriteLine("level " + app.CurrentLevel + " | coins " + app.Coins + " | hints " + app.Hints + " | stars " + app.CurrentStars +
            " | water " + Cosmetics.GetUsedWater().id + " | glass " + Cosmetics.GetUsedGlass().id + " | pencil " + Cosmetics.GetUsedPencil().id);
        // The fade counts as shown whenever its alpha is above zero.
        if (PanelFade.Instance != null) Console.WriteLine("  fade: " + (PanelFade.Instance.canvasGroup.alpha > 0f ? "shown" : "clear"));
        if (WaterCamera.Instance != null) Console.WriteLine("  water colour: " + WaterCamera.Instance.waterMaterial.color);
        foreach (var glass in PlayerLoop.All<Water.Items.Glass>())
            Console.WriteLine("  glass: " + glass.Drops + " of " + glass.data.water + " drops");
        foreach (var line in PlayerLoop.All<EdgeCollider2D>().Where(l => l.gameObject.activeInHierarchy))
            Console.WriteLine("  line: " + string.Join(" ", line.points));
        // Only active objects named "ice" are counted.
        int ice = PlayerLoop.All<Transform>().Count(t => t.gameObject.activeInHierarchy && t.name == "ice");
        if (ice > 0) Console.WriteLine("  ice pieces: " + ice);
        var tiles = PlayerLoop.All<CosmeticWaterItem>().Where(t => t.gameObject.activeInHierarchy).ToArray();
        if (tiles.Length > 0)
            Console.WriteLine("  tiles: " + string.Join(", ", tiles.Select(t => t.id + " " + (t.panelEquipped.activeSelf ? "equipped" : t.panelUnlocked.activeSelf ? "unlocked" : "locked " + t.textPrice.text))));
        var levels = PlayerLoop.All<LevelItem>().Where(l => l.gameObject.activeInHierarchy).ToArray();
        if (levels.Length > 0)
            Console.WriteLine("  levels: " + string.Join(", ", levels.Select(l => l.levelText.text + " " + l.stars.Count(s => s.activeSelf) + " stars" +
                (l.panelLocked.activeSelf ? " locked" : " open") + (l.starsNeededText.gameObject.activeSelf ? " (needs " + l.starsNeededText.text + " stars)" : ""))));
        foreach (var text in PlayerLoop.All<TextMeshProUGUI>())
        {
            // Texts inside tiles and level items are left out because the tile and level lines
            // above already summarise them.
            if (text.gameObject.activeInHierarchy && !string.IsNullOrEmpty(text.text) && text.GetComponentInParent<CosmeticWaterItem>() == null &&
                text.GetComponentInParent<LevelItem>() == null)
                Console.WriteLine("  " + text.gameObject.scene.name + " " + text.name + ": " + text.text);
        }
        var view = PlayerLoop.All<Water.Flows.Views.MainFlowView>().FirstOrDefault();
        if (view != null && view.panelResult.gameObject.activeSelf)
            Console.WriteLine("  result: " + view.stars.Count(s => s.alpha > 0.5f) + " stars");
        // The listed buttons are active objects whose names start with "button" and whose x scale
        // is above 0.5. Children of another "button" object are left out so a button's parts are
        // not listed separately.
        var buttons = PlayerLoop.All<Transform>().Where(t => t.gameObject.activeInHierarchy && t.name.StartsWith("button") && t.localScale.x > 0.5f &&
            (t.parent == null || !t.parent.name.StartsWith("button")));
        Console.WriteLine("  buttons: " + string.Join(", ", buttons.Select(t => t.name)));
        foreach (var popup in MNPopup.open)
            Console.WriteLine("  popup " + popup.title + ": " + popup.message + " " + string.Join(" ", popup.labels.Select(l => "[" + l + "]")));
    }
}
