/*
 * Drives a spawned RenraVo through its hunt on a generated level and checks what it does. It
 * stalks to a path point near the player, stands up and charges, kills, then moves the head out of
 * a watcher's sight and cools down. Other tests cover the primitive body the copy builds and how
 * it is posed, wandering with no player, evading when looked at, and holding still under a
 * stare-down or a stun. The last test checks that the brain does nothing while despawned or not
 * spawned. Private fields of BrackenFlowermanBrain are read through the Private helper.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using RenraVo.Example;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace RenraVo.Tests;

public sealed class HuntTests : SceneTest
{
    public HuntTests(PluginFixture fixture) : base(fixture) { }

    [Fact]
    public void Hunt_StalksAngersKills_AndLeavesTheHeadOutOfSight()
    {
        var level = StandInLevel.Generate();
        var victim = level.AddPlayer(new Vector3(-10f, 0f, 0f), 1001);
        var enemy = EnemyOf(StandInLevel.SpawnRenraVo(new Vector3(15f, 0f, 15f)));

        // After a further second of sneaking, the agent's destination must be a level path point
        // between 4 and 18 units from the victim, not the victim itself.
        Assert.True(RunUntil(() => enemy.CurrentState == EnemyState.Sneak, 2f, () => StandInLevel.Steer(victim, enemy, false, false)));
        var agent = enemy.GetComponent<NavMeshAgent>();
        RunUntil(() => false, 1f, () => StandInLevel.Steer(victim, enemy, false, false));
        Assert.Equal(EnemyState.Sneak, enemy.CurrentState);
        Assert.True(agent.hasPath);
        Assert.InRange(Vector3.Distance(agent.destination, victim.transform.position), 4f, 18f);
        Assert.Contains(level.Generator.LevelPathPoints, p => Vector3.Distance(p.transform.position, agent.destination) < 0.01f);

        // With the last Steer flag true, anger builds until ChasePrepare. The time of that switch
        // is kept to measure the stand-up.
        Assert.True(RunUntil(() => enemy.CurrentState == EnemyState.ChasePrepare, 60f, () => StandInLevel.Steer(victim, enemy, false, true)));
        var standUp = Time.time;
        // The value -Hips.forward.y measures how far the hips tip forward and down. Below 0.1 the
        // body stands upright.
        Assert.True(-Hips(enemy).forward.y < 0.1f);
        var toCentre = (Vector3.zero - enemy.transform.position).normalized;
        // A second player 10 units from the enemy toward the level centre is steered once with its
        // first flag set. The charge must still start 0.65 to 0.8 seconds after standing up.
        var watcher = level.AddPlayer(enemy.transform.position + toCentre * 10f, 1002);
        StandInLevel.Steer(watcher, enemy, true, false);
        Assert.True(RunUntil(() => enemy.CurrentState == EnemyState.Chase, 1f));
        Assert.InRange(Time.time - standUp, 0.65f, 0.8f);

        // The kill sets health to 0, disables the victim and triggers its death head.
        Assert.True(RunUntil(() => victim.deadSet, 3f));
        Assert.Equal(0, victim.playerHealth.health);
        Assert.True(victim.isDisabled && victim.playerDeathHead.triggered);

        // Roaming must follow within 11 seconds, by which time the head sits exactly on one path
        // point that is neither in the truck nor in the start room.
        Assert.True(RunUntil(() => enemy.CurrentState == EnemyState.Roaming, 11f));
        var cooldown = Time.time;
        var head = victim.playerDeathHead.transform.position;
        var point = level.Generator.LevelPathPoints.Single(p => Vector3.Distance(p.transform.position, head) < 0.01f);
        Assert.False(point.Truck || point.inStartRoom);
        var vision = watcher.PlayerVisionTarget.VisionTransform;
        // The head, raised 1.15 units, must lie outside the watcher's view, where the dot product
        // falls below 0.32. At least one eligible point inside the view must also exist, so a
        // passing result is not just luck.
        Assert.True(Vector3.Dot(vision.forward, (head + Vector3.up * 1.15f - vision.position).normalized) < 0.32f);
        Assert.Contains(level.Generator.LevelPathPoints, p => !p.Truck && !p.inStartRoom && Vector3.Dot(vision.forward, (p.transform.position - vision.position).normalized) >= 0.32f);

        // Roaming lasts about 2 seconds before ChaseSlow, and the head is not moved again.
        Assert.True(RunUntil(() => enemy.CurrentState == EnemyState.ChaseSlow, 2.5f));
        Assert.InRange(Time.time - cooldown, 1.9f, 2.1f);
        Assert.Equal(head, victim.playerDeathHead.transform.position);
    }

    [Fact]
    public void Body_IsBuiltFromPrimitivesOnSpawn_AndPosedByState()
    {
        var level = StandInLevel.Generate();
        var player = level.AddPlayer(new Vector3(-10f, 0f, 0f), 1001);
        var enemy = EnemyOf(StandInLevel.SpawnRenraVo(new Vector3(5f, 0f, 5f)));
        EngineLoop.Step(Frame);

        // The body is a tree under ShadowVisualRoot with 24 renderers and no colliders, including
        // 6 ShadowWisp and 5 Mist parts. Its head transform is also the kill look-at target.
        var root = enemy.transform.Find("ShadowVisualRoot");
        var parts = Descendants(root).ToList();
        Assert.Equal(24, parts.Count(t => t.GetComponent<MeshRenderer>() != null));
        Assert.DoesNotContain(parts, t => t.GetComponent<Collider>() != null);
        Assert.Equal(6, parts.Count(t => t.gameObject.name.StartsWith("ShadowWisp")));
        Assert.Equal(5, parts.Count(t => t.gameObject.name.StartsWith("Mist")));
        Assert.NotNull(root.Find("Hips/Chest/Head/LeftEye"));
        Assert.Same(root.Find("Hips/Chest/Head"), enemy.KillLookAtTransform);

        Assert.True(RunUntil(() => enemy.CurrentState == EnemyState.Sneak, 2f));
        EngineLoop.Run(1f, 30f);
        // After a second of Sneak the hips lean with -forward.y between 0.36 and 0.45, and the
        // head faces the player's vision point with a dot product above 0.75.
        Assert.InRange(-Hips(enemy).forward.y, 0.36f, 0.45f);
        var head = enemy.KillLookAtTransform;
        var toPlayer = (player.PlayerVisionTarget.VisionTransform.position - head.position).normalized;
        Assert.True(Vector3.Dot(head.forward, toPlayer) > 0.75f);

        // Setting the stun timer changes the pose within one frame to a deeper lean of 0.65 to
        // 0.75.
        enemy.StateStunned.stunTimer = 1f;
        EngineLoop.Step(Frame);
        Assert.InRange(-Hips(enemy).forward.y, 0.65f, 0.75f);

        // The torso material must be destroyed with the enemy's root object, so the reference
        // compares equal to null right after.
        var material = root.Find("Hips/Chest/Torso").GetComponent<MeshRenderer>().sharedMaterial;
        UnityEngine.Object.Destroy(enemy.transform.root.gameObject);
        Assert.True(material == null);
    }

    [Fact]
    public void Hunt_WithNoPlayer_Wanders()
    {
        var level = StandInLevel.Generate();
        var enemy = EnemyOf(StandInLevel.SpawnRenraVo(Vector3.zero));

        // With no player, Roaming starts within 2 seconds and the wander target is a path point 5
        // to 25 units from the spawn at the origin.
        Assert.True(RunUntil(() => enemy.CurrentState == EnemyState.Roaming, 2f));
        var agent = enemy.GetComponent<NavMeshAgent>();
        EngineLoop.Step(Frame);

        Assert.InRange(Vector3.Distance(agent.destination, Vector3.zero), 5f, 25f);
        Assert.Contains(level.Generator.LevelPathPoints, p => Vector3.Distance(p.transform.position, agent.destination) < 0.01f);
    }

    [Fact]
    public void Hunt_LookedAt_EvadesAway_AndAStareDownHoldsItStillAndFillsItsMeter()
    {
        var level = StandInLevel.Generate();
        var player = level.AddPlayer(new Vector3(-10f, 0f, 0f), 1001);
        var enemy = EnemyOf(StandInLevel.SpawnRenraVo(new Vector3(5f, 0f, 0f)));
        Assert.True(RunUntil(() => enemy.CurrentState == EnemyState.Sneak, 2f));
        var agent = enemy.GetComponent<NavMeshAgent>();
        var brain = enemy.GetComponent<BrackenFlowermanBrain>();

        // Looking at the sneaking enemy switches it to ChaseSlow within a second. Half a second
        // later it has a path to a point at least 8 units from the player.
        Assert.True(RunUntil(() => enemy.CurrentState == EnemyState.ChaseSlow, 1f, () => StandInLevel.Steer(player, enemy, true, false)));
        EngineLoop.Run(0.5f);
        Assert.True(agent.hasPath);
        Assert.True(Vector3.Distance(agent.destination, player.transform.position) >= 8f);

        // Index 4 of the serialized values is cast to bool and polled until true. From then on the
        // enemy must not move, and its anger meter must rise unless it has already reached
        // ChasePrepare.
        Assert.True(RunUntil(() => (bool)enemy.PhotonView.Serialize(default).ToArray()[4], 60f, () => StandInLevel.Steer(player, enemy, true, true)));
        var position = enemy.transform.position;
        var meter = Private<float>(brain, "_angerMeter");
        EngineLoop.Step(Frame);
        EngineLoop.Run(0.5f);
        Assert.Equal(position, enemy.transform.position);
        Assert.True(Private<float>(brain, "_angerMeter") > meter || enemy.CurrentState == EnemyState.ChasePrepare);
    }

    [Fact]
    public void Hunt_Stunned_HoldsStillInEvadeWithItsMeterAtLeastSix_AndDespawnedDoesNothing()
    {
        var level = StandInLevel.Generate();
        level.AddPlayer(new Vector3(-10f, 0f, 0f), 1001);
        var enemy = EnemyOf(StandInLevel.SpawnRenraVo(new Vector3(15f, 0f, 15f)));
        Assert.True(RunUntil(() => enemy.CurrentState == EnemyState.Sneak, 2f));
        var brain = enemy.GetComponent<BrackenFlowermanBrain>();
        EngineLoop.Run(0.5f);

        // A stun during Sneak must hold the enemy still, put the brain in Evade and leave its
        // anger meter at six or more.
        enemy.StateStunned.stunTimer = 1f;
        var position = enemy.transform.position;
        EngineLoop.Run(0.5f);
        Assert.Equal(position, enemy.transform.position);
        Assert.Equal(BrackenState.Evade, Private<BrackenState>(brain, "_state"));
        Assert.True(Private<float>(brain, "_angerMeter") >= 6f);

        EngineLoop.Run(1f);
        // While the state is Despawn the brain leaves it alone. With the parent marked unspawned,
        // neither the enemy state nor the brain's own state may change.
        enemy.CurrentState = EnemyState.Despawn;
        EngineLoop.Run(0.5f);
        Assert.Equal(EnemyState.Despawn, enemy.CurrentState);
        enemy.CurrentState = EnemyState.Sneak;
        enemy.EnemyParent.Spawned = false;
        var state = Private<BrackenState>(brain, "_state");
        EngineLoop.Run(0.5f);
        Assert.Equal(EnemyState.Sneak, enemy.CurrentState);
        Assert.Equal(state, Private<BrackenState>(brain, "_state"));
    }

    /// <summary>
    /// The tests read the forward vector of these hips to measure lean.
    /// </summary>
    private static Transform Hips(Enemy enemy) => enemy.transform.Find("ShadowVisualRoot/Hips");

    /// <summary>
    /// Walks the tree depth first, listing each child before its own descendants. The root itself
    /// is left out.
    /// </summary>
    private static IEnumerable<Transform> Descendants(Transform root) =>
        root.Cast<Transform>().SelectMany(child => Descendants(child).Prepend(child));
}
