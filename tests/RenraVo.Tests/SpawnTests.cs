/*
 * Checks how a spawned copy of the registered prefab is finished at run time. It looks at the
 * components added to the BrackenEnemy child, the re-pointed references and PhotonView observers,
 * and the timing from Spawn to Sneak, while the template stays unchanged. It also covers a copy
 * whose Center child is removed, which must log an error and gain no brain. A copy instantiated
 * before the level finished generating must still reach Roaming once it is spawned.
 */
using Photon.Pun;
using RenraVo.Example;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace RenraVo.Tests;

public sealed class SpawnTests : SceneTest
{
    public SpawnTests(PluginFixture fixture) : base(fixture) { }

    [Fact]
    public void Spawn_ThroughTheRegisteredPrefab_FinishesTheCopyAtRunTime()
    {
        var level = StandInLevel.Generate();
        level.AddPlayer(new Vector3(-10f, 0f, 0f), 1001);
        var copy = StandInLevel.SpawnRenraVo(new Vector3(15f, 0f, 15f));
        EngineLoop.Step(Frame);

        var enemy = EnemyOf(copy);
        var enemyRoot = copy.transform.Find("EnableObject/BrackenEnemy");
        Assert.Same(enemyRoot, enemy.transform);
        var brain = enemyRoot.GetComponent<BrackenFlowermanBrain>();
        Assert.NotNull(enemyRoot.GetComponent<NavMeshAgent>());
        Assert.NotNull(enemyRoot.GetComponent<BrackenShadowVisual>());
        Assert.NotNull(enemyRoot.GetComponent<BrackenAudioController>());
        Assert.NotNull(brain);
        Assert.Same(enemyRoot.GetComponent<EnemyNavMeshAgent>(), enemy.NavMeshAgent);
        // No hide flags and enabled views mark the copy as live, unlike the template, whose root
        // view is disabled.
        Assert.Equal(HideFlags.None, copy.hideFlags);
        Assert.True(copy.GetComponent<PhotonView>().enabled && enemy.PhotonView.enabled);
        Assert.Same(enemyRoot.GetComponent<PhotonView>(), enemy.PhotonView);
        Assert.Same(copy.GetComponent<EnemyParent>(), enemy.EnemyParent);
        Assert.Same(enemyRoot.Find("Center"), enemy.CenterTransform);
        // The brain joins the Enemy as an observed component, so its state travels through the
        // child view.
        Assert.Equal(new Component[] { enemy, brain }, enemy.PhotonView.ObservedComponents);
        Assert.Equal(EnemyState.Spawn, enemy.CurrentState);

        // Spawn must last between 1.4 and 1.6 seconds: it is still Spawn after 1.4 seconds and
        // becomes Sneak within the next 0.2.
        EngineLoop.Run(1.4f);
        Assert.Equal(EnemyState.Spawn, enemy.CurrentState);
        Assert.True(RunUntil(() => enemy.CurrentState == EnemyState.Sneak, 0.2f));
        var template = StandInLevel.RegisteredPrefab;
        // Finishing a copy adds nothing to the template and leaves its state alone.
        Assert.Null(template.transform.Find("EnableObject/BrackenEnemy").GetComponent<BrackenFlowermanBrain>());
        Assert.Equal(EnemyState.Spawn, EnemyOf(template).CurrentState);
    }

    [Fact]
    public void Spawn_OfACopyWithoutItsCore_LogsTheFailureAndBreaksNothingElse()
    {
        StandInLevel.Generate();
        var copy = StandInLevel.SpawnRenraVo(Vector3.zero);
        // Removing Center before the first frame makes the finishing step throw. The exception is
        // caught and logged, and no brain is added.
        Object.Destroy(copy.transform.Find("EnableObject/BrackenEnemy/Center").gameObject);

        EngineLoop.Run(1f);

        Assert.Contains("[Error  :   RenraVo] Failed to finish Bracken spawn: System.InvalidOperationException: Bracken core components were not present on spawned clone.", Fixture.Log);
        Assert.Null(EnemyOf(copy).GetComponent<BrackenFlowermanBrain>());
    }

    [Fact]
    public void Copy_MadeWhileTheLevelGenerates_ThrowsNothing()
    {
        // The copy is made while Generated is false and runs for a second. The level is then
        // marked ready and set to Main before Spawn is called.
        var level = StandInLevel.Generate(generated: false);
        var copy = Object.Instantiate(StandInLevel.RegisteredPrefab, Vector3.zero, Quaternion.identity);

        EngineLoop.Run(1f);
        level.Generator.Generated = true;
        level.Director.currentState = GameDirector.gameState.Main;
        copy.GetComponent<EnemyParent>().Spawn();

        Assert.True(RunUntil(() => EnemyOf(copy).CurrentState == EnemyState.Roaming, 3f));
    }
}
