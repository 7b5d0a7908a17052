/*
 * Checks the Bracken sound handling of the plugin that the shared fixture loads once. It covers
 * which clips the load found and logged, and how a spawned copy's three AudioSources follow the
 * hunt from sneaking through anger to the kill. It also checks that a clip arriving after a copy
 * is built still reaches that copy. The tests read static clips from BrackenAudioBank, advance
 * frames with RunUntil and EngineLoop.Step, and steer the player before each frame so the enemy's
 * state moves on.
 */
using System.IO;
using System.Reflection;
using RenraVo.Example;
using UnityEngine;
using Xunit;

namespace RenraVo.Tests;

public sealed class AudioTests : SceneTest
{
    public AudioTests(PluginFixture fixture) : base(fixture) { }

    [Fact]
    public void Load_FindsTheClipsInThePluginFolders_AndWarnsOfTheEmptyOne()
    {
        // The fixture writes a zero-length scurry.mp3 and two 64-byte files in other folders, so
        // only the scurry load fails, and the summary line reports each clip.
        Assert.Contains("[Info   :   RenraVo] Bracken audio load complete. anger=True, crack=True, scurry=False", Fixture.Log);
        // Only the text up to the colon is matched, so the test does not depend on the wording of
        // the failure that follows it.
        Assert.Contains($"[Warning:   RenraVo] Failed to load Bracken audio clip from {Path.Combine(PluginFixture.PluginFolder, "scurry.mp3")}: ", Fixture.Log);
        // Each clip's name matches its file name without the extension.
        Assert.Equal("angered", BrackenAudioBank.AngerClip.name);
        Assert.Equal("crack_neck", BrackenAudioBank.CrackClip.name);
        Assert.Null(BrackenAudioBank.ScurryClip);
    }

    [Fact]
    public void Playing_OnASpawnedCopy_FollowsTheHuntThroughAngerAndTheKill()
    {
        var level = StandInLevel.Generate();
        var player = level.AddPlayer(new Vector3(-10f, 0f, 0f), 1001);
        var enemy = EnemyOf(StandInLevel.SpawnRenraVo(new Vector3(15f, 0f, 15f)));
        // Steer runs before every frame with both flags false until Sneak starts. The three sound
        // children are looked up only after that.
        Assert.True(RunUntil(() => enemy.CurrentState == EnemyState.Sneak, 2f, () => StandInLevel.Steer(player, enemy, false, false)));
        var anger = enemy.transform.Find("BrackenAngerLoop").GetComponent<AudioSource>();
        var scurry = enemy.transform.Find("BrackenScurryLoop").GetComponent<AudioSource>();
        var crack = enemy.transform.Find("BrackenCrack").GetComponent<AudioSource>();
        Assert.Same(BrackenAudioBank.AngerClip, anger.clip);
        Assert.Same(BrackenAudioBank.CrackClip, crack.clip);
        // Anger and crack both go through the game's sound master mixer group.
        Assert.Same(AudioManager.instance.SoundMasterGroup, anger.outputAudioMixerGroup);
        Assert.Same(AudioManager.instance.SoundMasterGroup, crack.outputAudioMixerGroup);

        RunUntil(() => false, 0.5f, () => StandInLevel.Steer(player, enemy, false, false));
        // Half a second of sneaking must raise the scurry loop above 0.1 volume and above normal
        // pitch while the anger loop stays silent.
        Assert.True(scurry.volume > 0.1f && scurry.pitch > 1f);
        Assert.False(anger.isPlaying);

        // With the last Steer flag true, anger may take up to 60 seconds to build into Chase.
        Assert.True(RunUntil(() => enemy.CurrentState == EnemyState.Chase, 60f, () => StandInLevel.Steer(player, enemy, false, true)));
        Assert.True(anger.isPlaying);
        Assert.InRange(anger.volume, 0.7f, 0.75f);

        // The kill must come within 3 seconds of Chase, with crack at full volume, and the anger
        // loop must stop within a second after.
        Assert.True(RunUntil(() => player.deadSet, 3f));
        Assert.True(crack.isPlaying);
        Assert.Equal(1f, crack.volume);
        Assert.True(RunUntil(() => !anger.isPlaying, 1f));

        // Marking the level as not generated and stepping one frame must silence the crack source.
        level.Generator.Generated = false;
        EngineLoop.Step(Frame);
        Assert.False(crack.isPlaying);
    }

    [Fact]
    public void Clips_ThatLoadAfterACopyIsBuilt_AreStillAssignedToIt()
    {
        var crackClip = BrackenAudioBank.CrackClip;
        // Reflection clears the non-public CrackClip setter and the _loaded flag, so the copy is
        // built as if loading had not finished. The finally block restores both because the bank
        // is static and shared by every test in the collection.
        var crackProperty = typeof(BrackenAudioBank).GetProperty(nameof(BrackenAudioBank.CrackClip), BindingFlags.Static | BindingFlags.NonPublic)!;
        var loaded = typeof(BrackenAudioBank).GetField("_loaded", BindingFlags.Static | BindingFlags.NonPublic)!;
        crackProperty.SetValue(null, null);
        loaded.SetValue(null, false);
        try
        {
            StandInLevel.Generate();
            var enemy = EnemyOf(StandInLevel.SpawnRenraVo(Vector3.zero));
            // The test waits until the copy has built its BrackenCrack child, then publishes the
            // clip. The next frame must assign that clip to the existing source.
            Assert.True(RunUntil(() => enemy.transform.Find("BrackenCrack") != null, 2f));
            crackProperty.SetValue(null, crackClip);
            loaded.SetValue(null, true);
            EngineLoop.Step(Frame);
            Assert.Same(crackClip, enemy.transform.Find("BrackenCrack").GetComponent<AudioSource>().clip);
        }
        finally
        {
            crackProperty.SetValue(null, crackClip);
            loaded.SetValue(null, true);
        }
    }
}
