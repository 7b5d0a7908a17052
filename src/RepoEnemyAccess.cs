/*
 * Gives the rest of the mod typed read and write access to non-public fields of the game's enemy,
 * level point, player and death head types. Each field is bound once, when the class is first
 * used, to a Harmony FieldRef delegate looked up by its exact name string. Every method then just
 * reads from or assigns through that delegate. No method adds checks or side effects, so keeping
 * paired fields consistent is left to callers.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace RenraVo;

internal static class RepoEnemyAccess
{
    /// <summary>
    /// A FieldRef returns a ref to the field on the given instance, which is why the setters below
    /// can assign to the call result directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyParent, Enemy> EnemyParentEnemyRef = AccessTools.FieldRefAccess<EnemyParent, Enemy>("Enemy");
    /// <summary>
    /// Typed nullable here, yet GetFirstSpawnPoint returns it with the null-forgiving operator,
    /// which only silences the compiler: a null field is still returned as null.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyParent, LevelPoint?> EnemyParentFirstSpawnPointRef = AccessTools.FieldRefAccess<EnemyParent, LevelPoint?>("firstSpawnPoint");
    private static readonly AccessTools.FieldRef<EnemyParent, bool> EnemyParentSetupDoneRef = AccessTools.FieldRefAccess<EnemyParent, bool>("SetupDone");
    private static readonly AccessTools.FieldRef<EnemyParent, bool> EnemyParentSpawnedRef = AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");
    private static readonly AccessTools.FieldRef<LevelPoint, bool> LevelPointInStartRoomRef = AccessTools.FieldRefAccess<LevelPoint, bool>("inStartRoom");
    private static readonly AccessTools.FieldRef<Enemy, EnemyParent?> EnemyEnemyParentRef = AccessTools.FieldRefAccess<Enemy, EnemyParent?>("EnemyParent");
    private static readonly AccessTools.FieldRef<Enemy, bool> EnemyHasNavMeshAgentRef = AccessTools.FieldRefAccess<Enemy, bool>("HasNavMeshAgent");
    private static readonly AccessTools.FieldRef<Enemy, bool> EnemyHasStateSpawnRef = AccessTools.FieldRefAccess<Enemy, bool>("HasStateSpawn");
    private static readonly AccessTools.FieldRef<Enemy, bool> EnemyHasStateStunnedRef = AccessTools.FieldRefAccess<Enemy, bool>("HasStateStunned");
    private static readonly AccessTools.FieldRef<Enemy, bool> EnemyMasterClientRef = AccessTools.FieldRefAccess<Enemy, bool>("MasterClient");
    private static readonly AccessTools.FieldRef<Enemy, EnemyNavMeshAgent?> EnemyNavMeshAgentRef = AccessTools.FieldRefAccess<Enemy, EnemyNavMeshAgent?>("NavMeshAgent");
    private static readonly AccessTools.FieldRef<Enemy, PhotonView?> EnemyPhotonViewRef = AccessTools.FieldRefAccess<Enemy, PhotonView?>("PhotonView");
    private static readonly AccessTools.FieldRef<Enemy, EnemyStateSpawn?> EnemyStateSpawnRef = AccessTools.FieldRefAccess<Enemy, EnemyStateSpawn?>("StateSpawn");
    private static readonly AccessTools.FieldRef<Enemy, EnemyStateStunned?> EnemyStateStunnedRef = AccessTools.FieldRefAccess<Enemy, EnemyStateStunned?>("StateStunned");
    private static readonly AccessTools.FieldRef<Enemy, PlayerAvatar?> EnemyTargetPlayerAvatarRef = AccessTools.FieldRefAccess<Enemy, PlayerAvatar?>("TargetPlayerAvatar");
    private static readonly AccessTools.FieldRef<Enemy, int> EnemyTargetPlayerViewIdRef = AccessTools.FieldRefAccess<Enemy, int>("TargetPlayerViewID");
    private static readonly AccessTools.FieldRef<Enemy, LayerMask> EnemyVisionMaskRef = AccessTools.FieldRefAccess<Enemy, LayerMask>("VisionMask");
    private static readonly AccessTools.FieldRef<EnemyNavMeshAgent, NavMeshAgent?> EnemyNavMeshAgentAgentRef = AccessTools.FieldRefAccess<EnemyNavMeshAgent, NavMeshAgent?>("Agent");
    private static readonly AccessTools.FieldRef<EnemyStateSpawn, Enemy?> EnemyStateSpawnEnemyRef = AccessTools.FieldRefAccess<EnemyStateSpawn, Enemy?>("Enemy");
    /// <summary>
    /// The name string is matched exactly, so this one is lowercase "enemy" while the spawn state's
    /// field is "Enemy".
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyStateStunned, Enemy?> EnemyStateStunnedEnemyRef = AccessTools.FieldRefAccess<EnemyStateStunned, Enemy?>("enemy");
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerAvatarDisabledRef = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerAvatarDeadSetRef = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    private static readonly AccessTools.FieldRef<PlayerDeathHead, bool> PlayerDeathHeadTriggeredRef = AccessTools.FieldRefAccess<PlayerDeathHead, bool>("triggered");

    /// <summary>
    /// SetupDone can be read and also overwritten through SetSetupDone, so callers can reset the
    /// flag as well as test it.
    /// </summary>
    internal static bool GetSetupDone(EnemyParent enemyParent)
    {
        return EnemyParentSetupDoneRef(enemyParent);
    }

    internal static void SetSetupDone(EnemyParent enemyParent, bool value)
    {
        EnemyParentSetupDoneRef(enemyParent) = value;
    }

    internal static LevelPoint GetFirstSpawnPoint(EnemyParent enemyParent)
    {
        return EnemyParentFirstSpawnPointRef(enemyParent)!;
    }

    internal static bool GetSpawned(EnemyParent enemyParent)
    {
        return EnemyParentSpawnedRef(enemyParent);
    }

    internal static bool IsInStartRoom(LevelPoint levelPoint)
    {
        return LevelPointInStartRoomRef(levelPoint);
    }

    /// <summary>
    /// Stores null as given; the null-forgiving operator only lets a nullable argument into a field
    /// typed as non-null Enemy. This writes only the parent-to-enemy link; SetEnemyParent writes
    /// the reverse link.
    /// </summary>
    internal static void SetEnemyParentEnemy(EnemyParent enemyParent, Enemy? enemy)
    {
        EnemyParentEnemyRef(enemyParent) = enemy!;
    }

    internal static void SetEnemyParent(Enemy enemy, EnemyParent enemyParent)
    {
        EnemyEnemyParentRef(enemy) = enemyParent;
    }

    internal static void SetPhotonView(Enemy enemy, PhotonView? photonView)
    {
        EnemyPhotonViewRef(enemy) = photonView;
    }

    /// <summary>
    /// Writes only the component reference. The matching HasNavMeshAgent flag is a separate field
    /// set by SetHasNavMeshAgent, and the spawn and stunned states are split the same way.
    /// </summary>
    internal static void SetNavMeshAgent(Enemy enemy, EnemyNavMeshAgent? navMeshAgent)
    {
        EnemyNavMeshAgentRef(enemy) = navMeshAgent;
    }

    internal static void SetHasNavMeshAgent(Enemy enemy, bool value)
    {
        EnemyHasNavMeshAgentRef(enemy) = value;
    }

    internal static void SetStateSpawn(Enemy enemy, EnemyStateSpawn? stateSpawn)
    {
        EnemyStateSpawnRef(enemy) = stateSpawn;
    }

    internal static void SetHasStateSpawn(Enemy enemy, bool value)
    {
        EnemyHasStateSpawnRef(enemy) = value;
    }

    /// <summary>
    /// The null-forgiving operator adds no check, so an enemy with no stunned state yields null
    /// here.
    /// </summary>
    internal static EnemyStateStunned GetStateStunned(Enemy enemy)
    {
        return EnemyStateStunnedRef(enemy)!;
    }

    internal static void SetStateStunned(Enemy enemy, EnemyStateStunned stateStunned)
    {
        EnemyStateStunnedRef(enemy) = stateStunned;
    }

    internal static void SetHasStateStunned(Enemy enemy, bool value)
    {
        EnemyHasStateStunnedRef(enemy) = value;
    }

    /// <summary>
    /// LayerMask is a struct, so the mask value is copied into the field.
    /// </summary>
    internal static void SetVisionMask(Enemy enemy, LayerMask visionMask)
    {
        EnemyVisionMaskRef(enemy) = visionMask;
    }

    internal static void SetTargetPlayerAvatar(Enemy enemy, PlayerAvatar player)
    {
        EnemyTargetPlayerAvatarRef(enemy) = player;
    }

    internal static void SetTargetPlayerViewId(Enemy enemy, int viewId)
    {
        EnemyTargetPlayerViewIdRef(enemy) = viewId;
    }

    /// <summary>
    /// Writes the avatar first, then the view ID, so both target fields are updated in a single
    /// call rather than through the two setters separately.
    /// </summary>
    internal static void SetTargetPlayer(Enemy enemy, PlayerAvatar player, int viewId)
    {
        SetTargetPlayerAvatar(enemy, player);
        SetTargetPlayerViewId(enemy, viewId);
    }

    /// <summary>
    /// Reads the enemy's own MasterClient flag; nothing here consults Photon directly.
    /// </summary>
    internal static bool GetMasterClient(Enemy enemy)
    {
        return EnemyMasterClientRef(enemy);
    }

    /// <summary>
    /// Returns the Unity NavMeshAgent held by the game's wrapper component, again with no null
    /// check.
    /// </summary>
    internal static NavMeshAgent GetAgent(EnemyNavMeshAgent enemyNavMeshAgent)
    {
        return EnemyNavMeshAgentAgentRef(enemyNavMeshAgent)!;
    }

    /// <summary>
    /// Sets the state's back-reference to its enemy; this is the counterpart of SetStateSpawn,
    /// which sets the enemy's reference to the state.
    /// </summary>
    internal static void SetStateSpawnEnemy(EnemyStateSpawn stateSpawn, Enemy? enemy)
    {
        EnemyStateSpawnEnemyRef(stateSpawn) = enemy;
    }

    internal static void SetStateStunnedEnemy(EnemyStateStunned stateStunned, Enemy? enemy)
    {
        EnemyStateStunnedEnemyRef(stateStunned) = enemy;
    }

    /// <summary>
    /// The three player checks below are plain field reads with no caching, so each call reflects
    /// the field's current value.
    /// </summary>
    internal static bool IsDisabled(PlayerAvatar player)
    {
        return PlayerAvatarDisabledRef(player);
    }

    internal static bool IsDeadSet(PlayerAvatar player)
    {
        return PlayerAvatarDeadSetRef(player);
    }

    internal static bool IsTriggered(PlayerDeathHead head)
    {
        return PlayerDeathHeadTriggeredRef(head);
    }
}
