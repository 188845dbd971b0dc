using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Water;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the program as the host does: a fresh process's state, the settings, the Main scene, then a user's actions
/// through the host's own commands. A test fails if the game logged an error.
/// </summary>
public abstract class GameTest : IDisposable
{
    static readonly TextWriter console = Console.Out;

    protected StringWriter log = new StringWriter();
    protected string data;

    static readonly List<(System.Reflection.FieldInfo field, object value)> statics = new List<(System.Reflection.FieldInfo, object)>();

    /// <summary>The game's static fields as a new process has them, to put back before each boot.</summary>
    static GameTest()
    {
        Scenes.Register();
        foreach (var type in typeof(AppController).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
            foreach (var field in type.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (!field.IsLiteral && !field.IsInitOnly) statics.Add((field, field.GetValue(null)));
    }

    protected static string NewFolder() => Directory.CreateTempSubdirectory("water-test").FullName;

    /// <summary>Remote vars as the remote-config service would serve them: "collection/key" to value.</summary>
    protected static string RemoteVars(params (string name, object value)[] vars)
    {
        var json = "{" + string.Join(",", vars.GroupBy(v => v.name.Split('/')[0]).Select(g =>
            "\"" + g.Key + "\":{" + string.Join(",", g.Select(v => "\"" + v.name.Split('/')[1] + "\":" + System.Text.Json.JsonSerializer.Serialize(v.value))) + "}")) + "}";
        string file = Path.Combine(NewFolder(), "remote.json");
        File.WriteAllText(file, json);
        return file;
    }

    protected void Boot(string dataFolder = null, string remoteVars = null, string lang = "en_US.UTF-8", string cloud = null, string subscriptionServer = "http://127.0.0.1:9")
    {
        PlayerLoop.Reset();
        foreach (var (field, value) in statics)
            field.SetValue(null, value is System.Collections.ICollection && !(value is System.Array) ? Activator.CreateInstance(value.GetType()) : value);
        data = dataFolder ?? NewFolder();
        Environment.SetEnvironmentVariable("WATER_DATA", data);
        Environment.SetEnvironmentVariable("WATER_REMOTE_VARS", remoteVars);
        Environment.SetEnvironmentVariable("WATER_CLOUD", cloud);
        Environment.SetEnvironmentVariable("LANG", lang);
        Environment.SetEnvironmentVariable("WATER_URL_MAP", "subscription-server.example=" + subscriptionServer);
        Console.SetOut(log);
        SceneManager.LoadScene("Main");
        PlayerLoop.Run(1f);
    }

    /// <summary>One of the host's actions: wait, tap, key, draw, popup, pause, resume, show, quit.</summary>
    protected void Do(params string[] actions)
    {
        foreach (var action in actions) Program.Execute(action);
    }

    protected static T Find<T>() where T : Component => PlayerLoop.All<T>().FirstOrDefault(c => c.gameObject.activeInHierarchy);

    protected static bool Loaded(string scene) => SceneManager.GetSceneByName(scene).isLoaded;

    protected string Log => log.ToString();

    /// <summary>Plays the current main level: Play, a line along the level's hint (back and forth, the passes given),
    /// then the result.</summary>
    protected void PlayLevel(int passes = 1, bool fromHome = true)
    {
        if (fromHome) Do("tap MainController.Play", "wait 1");
        var hint = LevelController.Instance.Metadata.data.hint;
        var line = Enumerable.Range(0, passes).SelectMany(pass => pass % 2 == 0 ? hint : Enumerable.Reverse(hint)).ToArray();
        Do(DrawAlong(line), "wait 8");
    }

    /// <summary>The host's draw action through points of the world.</summary>
    protected static string DrawAlong(params Vector2[] points)
    {
        float unit = 2f * Camera.main.orthographicSize / Screen.height;
        return "draw " + string.Join(" ", points.Select(p => FormattableString.Invariant($"{Screen.width / 2 + p.x / unit:0},{Screen.height / 2 + p.y / unit:0}")));
    }

    public virtual void Dispose()
    {
        Console.SetOut(console);
        foreach (var e in PlayerLoop.errors) Console.WriteLine("GAME ERROR: " + e);
        if (Environment.GetEnvironmentVariable("WATER_TEST_LOG") != null) Console.WriteLine(Log);
        Assert.Empty(PlayerLoop.errors);
    }
}
