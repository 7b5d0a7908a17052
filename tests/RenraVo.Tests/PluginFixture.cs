using System;
using System.IO;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using RenraVo.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenraVo.Tests;

// The plugin holds static state: it is loaded once, as BepInEx loads it, with sound files in its folder
// (two good ones in two of the folders it searches, one empty one), and its log captured.
public sealed class PluginFixture
{
    private readonly StringWriter _log = new();

    public PluginFixture()
    {
        WriteSound(Path.Combine("Audio", "angered.wav"), 64);
        WriteSound(Path.Combine("Bracken Assets", "crack_neck.ogg"), 64);
        WriteSound("scurry.mp3", 0);
        Console.SetOut(_log);
        Plugin = StandInLevel.LoadPlugin();
        EngineLoop.Run(0.2f);
    }

    public BaseUnityPlugin Plugin { get; }
    public string Log => _log.ToString();
    public static string PluginFolder => AppContext.BaseDirectory;

    private static void WriteSound(string relativePath, int length)
    {
        var path = Path.Combine(PluginFolder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[length]);
    }
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture> { }

// Each test plays in its own scene: what it made goes when it ends.
[Collection("Plugin")]
public abstract class SceneTest : IDisposable
{
    protected const float Frame = 1f / 30f;

    protected SceneTest(PluginFixture fixture)
    {
        Fixture = fixture;
        UnityEngine.Random.InitState(7);
    }

    protected PluginFixture Fixture { get; }

    public void Dispose()
    {
        EngineLoop.UnloadScene();
        GameManager.gameMode = 0;
        PhotonNetwork.IsMasterClient = true;
    }

    // Runs frames until the condition holds, at most for the given time.
    protected static bool RunUntil(Func<bool> condition, float maxSeconds, Action? beforeFrame = null)
    {
        for (var time = 0f; time < maxSeconds; time += Frame)
        {
            beforeFrame?.Invoke();
            EngineLoop.Step(Frame);
            if (condition())
            {
                return true;
            }
        }

        return false;
    }

    protected static Enemy EnemyOf(GameObject copy) => copy.GetComponent<EnemyParent>().Enemy;

    protected static T Private<T>(object owner, string field) =>
        (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;
}
