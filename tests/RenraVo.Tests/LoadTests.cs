/*
 * Checks what loading the plugin left behind: its log lines, its folder, Harmony prefixes owned by
 * the plugin, and the enemy setup registered through REPOLib. That setup uses a template prefab
 * under an inactive parent whose components point at each other. The second test shows the
 * prefixes at work. Calling EnemyParent.Awake directly on the template leaves it in Spawn, while a
 * copy made with Instantiate runs the game's code and ends in Despawn.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using RenraVo.Example;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace RenraVo.Tests;

public sealed class LoadTests : SceneTest
{
    /// <summary>
    /// Each game method listed here must carry a prefix from this plugin. The first test checks
    /// every entry by owner id.
    /// </summary>
    private static readonly (System.Type Type, string Method)[] GuardedMethods =
    {
        (typeof(EnemyParent), "Awake"), (typeof(EnemyParent), "Update"), (typeof(Enemy), "Awake"), (typeof(Enemy), "Start"),
        (typeof(Enemy), "Update"), (typeof(EnemyNavMeshAgent), "Awake"), (typeof(EnemyNavMeshAgent), "OnEnable"),
        (typeof(EnemyNavMeshAgent), "Update"), (typeof(EnemyStateSpawn), "Update"), (typeof(EnemyStateStunned), "Update")
    };

    public LoadTests(PluginFixture fixture) : base(fixture) { }

    [Fact]
    public void Load_RegistersTheEnemyThroughREPOLib_WithItsTemplateWiredAndGuarded()
    {
        Assert.Contains("[Info   :   RenraVo] Registered RenraVo through REPOLib.", Fixture.Log);
        Assert.Contains("[Info   :   RenraVo] Loaded RenraVo v4.0.6", Fixture.Log);
        Assert.Equal(System.IO.Path.GetDirectoryName(Fixture.Plugin.Info.Location), RenraVoPlugin.PluginDirectory);
        // GetPatchInfo returns an object only for patched methods, and the owner check ties each
        // prefix to this plugin's GUID.
        Assert.All(GuardedMethods, m => Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(m.Type, m.Method))!.Prefixes, p => p.owner == RenraVoPlugin.PluginGuid));

        var setup = Enemies.RegisteredEnemies.Single(e => e.name == "Enemy - RenraVo");
        Assert.Equal(100f, setup.rarityPreset.chance);
        var template = StandInLevel.RegisteredPrefab;
        Assert.Single(setup.spawnObjects);
        Assert.Equal("RenraVoPrefab", template.name);
        // The template hangs under an inactive parent, so Unity does not wake its components while
        // it waits to be copied.
        Assert.False(template.transform.parent.gameObject.activeSelf);
        var enemyRoot = template.transform.Find("EnableObject/BrackenEnemy");
        var enemy = enemyRoot.GetComponent<Enemy>();
        var parent = template.GetComponent<EnemyParent>();
        Assert.Same(enemy, parent.Enemy);
        Assert.Same(parent, enemy.EnemyParent);
        Assert.Same(enemyRoot.GetComponent<PhotonView>(), enemy.PhotonView);
        Assert.Same(enemyRoot.GetComponent<EnemyStateSpawn>(), enemy.StateSpawn);
        Assert.Same(enemy, enemy.StateSpawn.Enemy);
        Assert.Same(enemy, enemy.StateStunned.enemy);
        Assert.Same(enemyRoot.Find("Center"), enemy.CenterTransform);
        Assert.Same(parent.EnableObject, enemyRoot.parent.gameObject);
        // On the template the child view observes only the Enemy. A spawned copy adds the brain to
        // this list.
        Assert.Equal(new Component[] { enemy }, enemy.PhotonView.ObservedComponents);
        Assert.False(template.GetComponent<PhotonView>().enabled);
        Assert.Equal(EnemyState.Spawn, enemy.CurrentState);
    }

    [Fact]
    public void Guards_KeepTheGameOffTheTemplate_ButLetItRunOnACopy()
    {
        var awake = AccessTools.Method(typeof(EnemyParent), "Awake");
        // Awake is invoked by reflection on the template itself. The plugin's prefix must keep the
        // game's code off it, so the state stays Spawn.
        awake.Invoke(StandInLevel.RegisteredPrefab.GetComponent<EnemyParent>(), null);
        Assert.Equal(EnemyState.Spawn, EnemyOf(StandInLevel.RegisteredPrefab).CurrentState);

        var copy = Object.Instantiate(StandInLevel.RegisteredPrefab, Vector3.zero, Quaternion.identity);
        Assert.Equal(EnemyState.Despawn, EnemyOf(copy).CurrentState);
    }
}
