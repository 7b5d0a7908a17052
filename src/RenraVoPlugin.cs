/*
 * Builds a hidden enemy template at plugin load, registers it with REPOLib as spawnable enemy
 * content, and brings each spawned copy to life. The template's root and its container have their
 * instance IDs kept in a shared static set. Harmony prefixes check that set so the game's enemy
 * components do nothing on the template, while running normally on copies. When a copy starts, its
 * BrackenTemplateBootstrap finds the core objects by path and enables its PhotonViews. It then
 * adds the nav mesh agent, shadow, audio and brain components and hands them to the brain. Awake
 * must patch the guards before RegisterEnemy creates the template.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Objects.Sdk;
using UnityEngine;
using UnityEngine.AI;

namespace RenraVo;

[DefaultExecutionOrder(-100)]
internal sealed partial class BrackenTemplateBootstrap : MonoBehaviour
{
    private const string EnableObjectName = "EnableObject";
    private const string EnemyObjectName = "BrackenEnemy";
    private const string CenterObjectName = "Center";
    private const string TemplateContainerName = "RenraVoTemplateContainer";
    /// <summary>
    /// Holds the instance IDs of the container and of the template root. IsTemplateInstance
    /// compares the topmost ancestor of an object against this set.
    /// </summary>
    private static readonly HashSet<int> TemplateInstanceIds = new();
    private static GameObject? _templateContainer;
    /// <summary>
    /// Per-component flag, so a copy is built at most once even if Start is entered again.
    /// </summary>
    private bool _runtimeBuilt;

    internal static GameObject CreateTemplate(ManualLogSource log)
    {
        var templateContainer = EnsureTemplateContainer();
        // The object is named with the plugin's prefab name, and its layer falls back to 0 if no
        // "Enemy" layer exists.
        var prefab = new GameObject(RenraVoPlugin.TemplatePrefabName)
        {
            layer = ResolveLayer("Enemy")
        };
        // Parenting under the inactive container keeps the template inactive in the hierarchy,
        // while its own activeSelf stays true.
        prefab.transform.SetParent(templateContainer.transform, false);
        TemplateInstanceIds.Add(prefab.GetInstanceID());
        prefab.hideFlags = HideFlags.HideAndDontSave;
        // Parks the template far below the level, so nothing placed at the origin overlaps it.
        prefab.transform.position = new Vector3(0.0f, -5000.0f, 0.0f);

        BuildTemplateCore(prefab.transform);

        log.LogInfo("Created RenraVo template core.");
        return prefab;
    }

    /// <summary>
    /// Creates the container once and caches it in the static field; later calls return the same
    /// object.
    /// </summary>
    private static GameObject EnsureTemplateContainer()
    {
        if (_templateContainer != null)
        {
            return _templateContainer;
        }

        _templateContainer = new GameObject(TemplateContainerName);
        _templateContainer.hideFlags = HideFlags.HideAndDontSave;
        TemplateInstanceIds.Add(_templateContainer.GetInstanceID());
        // DontDestroyOnLoad keeps the container, and so the template, across scene loads.
        DontDestroyOnLoad(_templateContainer);
        _templateContainer.SetActive(false);
        return _templateContainer;
    }

    private void Start()
    {
        // A copy sits outside the container, so its root ID is not in the set and it continues.
        // The template itself returns here.
        if (IsTemplateInstance(gameObject) || _runtimeBuilt)
        {
            return;
        }

        _runtimeBuilt = true;

        // Any failure while wiring a copy is logged instead of escaping Start, so the copy stays
        // spawned but without a brain.
        try
        {
            BuildRuntimeInstance();
        }
        catch (Exception ex)
        {
            RenraVoPlugin.Log.LogError($"Failed to finish Bracken spawn: {ex}");
        }
    }

    /// <summary>
    /// Builds the hierarchy root → EnableObject → BrackenEnemy → Center. EnemyParent, a PhotonView
    /// and this bootstrap go on the root. The Enemy, its state components, a collider and a second
    /// PhotonView go on BrackenEnemy. BuildRuntimeInstance later finds these objects by the same
    /// names.
    /// </summary>
    private static void BuildTemplateCore(Transform root)
    {
        var layer = ResolveLayer("Enemy");
        root.gameObject.layer = layer;
        TrySetTag(root.gameObject, "Enemy");

        var enemyParent = root.gameObject.AddComponent<EnemyParent>();
        var parentPhotonView = root.gameObject.AddComponent<PhotonView>();
        parentPhotonView.Synchronization = ViewSynchronization.UnreliableOnChange;
        // Both views are left disabled on the template; BuildRuntimeInstance enables them on each
        // copy.
        parentPhotonView.enabled = false;
        root.gameObject.AddComponent<BrackenTemplateBootstrap>();

        var enableObject = new GameObject(EnableObjectName);
        enableObject.transform.SetParent(root, false);
        enableObject.layer = layer;
        TrySetTag(enableObject, "Enemy");

        var enemyRoot = new GameObject(EnemyObjectName);
        enemyRoot.transform.SetParent(enableObject.transform, false);
        enemyRoot.transform.localPosition = Vector3.zero;
        enemyRoot.layer = layer;
        // BrackenEnemy stays inactive while its components are added and cross-linked, and is
        // reactivated once the links are set.
        enemyRoot.SetActive(false);
        TrySetTag(enemyRoot, "Enemy");

        var center = new GameObject(CenterObjectName);
        center.transform.SetParent(enemyRoot.transform, false);
        // Center sits at 1.32 height, the same as the collider's center, and is used as the
        // look-at, valuable spawn and center transform.
        center.transform.localPosition = new Vector3(0.0f, 1.32f, 0.0f);

        var childPhotonView = enemyRoot.AddComponent<PhotonView>();
        childPhotonView.Synchronization = ViewSynchronization.UnreliableOnChange;
        childPhotonView.enabled = false;

        var collider = enemyRoot.AddComponent<CapsuleCollider>();
        collider.center = new Vector3(0.0f, 1.32f, 0.0f);
        collider.height = 2.7f;
        collider.radius = 0.42f;

        var stateSpawn = enemyRoot.AddComponent<EnemyStateSpawn>();
        var stateStunned = enemyRoot.AddComponent<EnemyStateStunned>();
        var enemy = enemyRoot.AddComponent<Enemy>();

        enemyParent.enemyName = "RenraVo";
        enemyParent.difficulty = EnemyParent.Difficulty.Difficulty2;
        enemyParent.actionMultiplier = 1.4f;
        enemyParent.overchargeMultiplier = 1.15f;
        enemyParent.EnableObject = enableObject;
        enemyParent.SpawnedTimeMin = 80.0f;
        enemyParent.SpawnedTimeMax = 120.0f;
        enemyParent.DespawnedTimeMin = 20.0f;
        enemyParent.DespawnedTimeMax = 42.0f;
        // The RepoEnemyAccess calls set the references between EnemyParent, Enemy, the child
        // PhotonView and both state components. This includes the back-references from each state
        // to the Enemy.
        RepoEnemyAccess.SetSetupDone(enemyParent, false);

        RepoEnemyAccess.SetEnemyParentEnemy(enemyParent, enemy);
        RepoEnemyAccess.SetEnemyParent(enemy, enemyParent);
        RepoEnemyAccess.SetPhotonView(enemy, childPhotonView);
        enemy.CenterTransform = center.transform;
        enemy.KillLookAtTransform = center.transform;
        enemy.CustomValuableSpawnTransform = center.transform;
        RepoEnemyAccess.SetStateSpawn(enemy, stateSpawn);
        RepoEnemyAccess.SetHasStateSpawn(enemy, true);
        RepoEnemyAccess.SetStateStunned(enemy, stateStunned);
        RepoEnemyAccess.SetHasStateStunned(enemy, true);
        RepoEnemyAccess.SetVisionMask(enemy, SemiFunc.LayerMaskGetVisionObstruct() + LayerMask.GetMask("HideTriggers"));
        enemy.CurrentState = EnemyState.Spawn;
        RepoEnemyAccess.SetTargetPlayerViewId(enemy, -1);
        RepoEnemyAccess.SetStateSpawnEnemy(stateSpawn, enemy);
        RepoEnemyAccess.SetStateStunnedEnemy(stateStunned, enemy);
        enemyRoot.SetActive(true);

        // The root view observes only EnemyParent; the child view observes the Enemy, and on
        // copies also the brain.
        parentPhotonView.ObservedComponents = new List<Component> { enemyParent };
        childPhotonView.ObservedComponents = new List<Component> { enemy };

        // Center never got a layer or tag of its own, so these recursive passes cover it and every
        // other object in the tree.
        SetLayerRecursively(root, layer);
        TrySetTagRecursively(root, "Enemy");
    }

    /// <summary>
    /// Runs only on copies. A missing core object throws, and Start logs the exception.
    /// </summary>
    private void BuildRuntimeInstance()
    {
        if (!TryResolveCore(out var enemyParent, out var enemy, out var stateSpawn, out var parentPhotonView, out var childPhotonView, out var center))
        {
            throw new InvalidOperationException("Bracken core components were not present on spawned clone.");
        }

        // Clears the HideAndDontSave flags carried over from the template, so the copy behaves
        // like a normal scene object.
        SetHideFlagsRecursively(transform, HideFlags.None);
        parentPhotonView.enabled = true;
        childPhotonView.enabled = true;

        // The nav agent is built before the brain, because Initialize receives it together with
        // the shadow, audio and center.
        var navMeshAgent = EnsureRuntimeNavMeshAgent(enemy);
        var shadow = enemy.GetComponent<BrackenShadowVisual>() ?? enemy.gameObject.AddComponent<BrackenShadowVisual>();
        var audio = enemy.GetComponent<BrackenAudioController>() ?? enemy.gameObject.AddComponent<BrackenAudioController>();
        var brain = enemy.GetComponent<BrackenFlowermanBrain>() ?? enemy.gameObject.AddComponent<BrackenFlowermanBrain>();
        brain.Initialize(enemyParent, enemy, navMeshAgent, shadow, audio, center);

        // Re-applies the same links as the template on this copy's own components. It adds the nav
        // mesh agent, which the template never had.
        RepoEnemyAccess.SetEnemyParentEnemy(enemyParent, enemy);
        RepoEnemyAccess.SetEnemyParent(enemy, enemyParent);
        RepoEnemyAccess.SetPhotonView(enemy, childPhotonView);
        enemy.CenterTransform = center;
        enemy.KillLookAtTransform = center;
        enemy.CustomValuableSpawnTransform = center;
        RepoEnemyAccess.SetNavMeshAgent(enemy, navMeshAgent);
        RepoEnemyAccess.SetHasNavMeshAgent(enemy, true);
        RepoEnemyAccess.SetStateSpawn(enemy, stateSpawn);
        RepoEnemyAccess.SetHasStateSpawn(enemy, true);
        RepoEnemyAccess.SetTargetPlayerViewId(enemy, -1);
        RepoEnemyAccess.SetStateSpawnEnemy(stateSpawn, enemy);
        // Removing the handler before adding it keeps at most one registration of the brain's
        // spawn handler on OnSpawn.
        stateSpawn.OnSpawn.RemoveListener(brain.HandleSpawnEvent);
        stateSpawn.OnSpawn.AddListener(brain.HandleSpawnEvent);

        parentPhotonView.ObservedComponents = new List<Component> { enemyParent };
        childPhotonView.ObservedComponents = new List<Component> { enemy, brain };
    }

    private bool TryResolveCore(out EnemyParent enemyParent, out Enemy enemy, out EnemyStateSpawn stateSpawn, out PhotonView parentPhotonView, out PhotonView childPhotonView, out Transform center)
    {
        // Looks up BrackenEnemy by the path BuildTemplateCore created. If it is absent, every
        // child lookup yields null and the method returns false.
        var enemyRoot = transform.Find($"{EnableObjectName}/{EnemyObjectName}");
        enemyParent = GetComponent<EnemyParent>();
        parentPhotonView = GetComponent<PhotonView>();
        enemy = enemyRoot?.GetComponent<Enemy>()!;
        stateSpawn = enemyRoot?.GetComponent<EnemyStateSpawn>()!;
        childPhotonView = enemyRoot?.GetComponent<PhotonView>()!;
        center = enemyRoot?.Find(CenterObjectName)!;
        return enemyParent != null && parentPhotonView != null && enemy != null && stateSpawn != null && childPhotonView != null && center != null;
    }

    /// <summary>
    /// Snaps the enemy onto the nav mesh if a point lies within 8 units; otherwise its position is
    /// left unchanged. It then returns the game's EnemyNavMeshAgent wrapper, not Unity's
    /// NavMeshAgent.
    /// </summary>
    private static EnemyNavMeshAgent EnsureRuntimeNavMeshAgent(Enemy enemy)
    {
        if (NavMesh.SamplePosition(enemy.transform.position, out var hit, 8.0f, NavMesh.AllAreas))
        {
            enemy.transform.position = hit.position;
        }

        var navMeshAgent = enemy.GetComponent<NavMeshAgent>() ?? enemy.gameObject.AddComponent<NavMeshAgent>();
        ConfigureNavMeshAgent(navMeshAgent);

        var enemyNavMeshAgent = enemy.GetComponent<EnemyNavMeshAgent>() ?? enemy.gameObject.AddComponent<EnemyNavMeshAgent>();
        // The wrapper is left disabled with rotation updates off.
        enemyNavMeshAgent.updateRotation = false;
        enemyNavMeshAgent.enabled = false;

        // Only a disabled Unity agent is switched on, and only when the mesh is within 6 units.
        // Warp places it directly on the sampled point.
        if (!navMeshAgent.enabled && NavMesh.SamplePosition(enemy.transform.position, out var enabledHit, 6.0f, NavMesh.AllAreas))
        {
            navMeshAgent.enabled = true;
            navMeshAgent.Warp(enabledHit.position);
        }

        return enemyNavMeshAgent;
    }

    private static void ConfigureNavMeshAgent(NavMeshAgent navMeshAgent)
    {
        navMeshAgent.speed = 6.0f;
        navMeshAgent.acceleration = 48.0f;
        navMeshAgent.angularSpeed = 220.0f;
        navMeshAgent.stoppingDistance = 1.15f;
        // The radius matches the capsule collider's 0.42.
        navMeshAgent.radius = 0.42f;
        navMeshAgent.height = 2.55f;
        navMeshAgent.autoTraverseOffMeshLink = true;
        navMeshAgent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
    }

    private static void SetHideFlagsRecursively(Transform root, HideFlags hideFlags)
    {
        root.gameObject.hideFlags = hideFlags;
        foreach (Transform child in root)
        {
            SetHideFlagsRecursively(child, hideFlags);
        }
    }

    /// <summary>
    /// Walks up to the topmost ancestor. For the template that is the container, whose ID is in the
    /// set. A copy made without a parent is its own root, with a new ID, so it does not match.
    /// </summary>
    internal static bool IsTemplateInstance(GameObject gameObject)
    {
        var current = gameObject.transform;
        while (current.parent != null)
        {
            current = current.parent;
        }

        return TemplateInstanceIds.Contains(current.gameObject.GetInstanceID());
    }

    private static int ResolveLayer(string layerName)
    {
        var layer = LayerMask.NameToLayer(layerName);
        // NameToLayer returns -1 for an unknown name, which is mapped to the default layer 0.
        return layer >= 0 ? layer : 0;
    }

    private static void SetLayerRecursively(Transform root, int layer)
    {
        root.gameObject.layer = layer;
        foreach (Transform child in root)
        {
            SetLayerRecursively(child, layer);
        }
    }

    private static void TrySetTagRecursively(Transform root, string tag)
    {
        TrySetTag(root.gameObject, tag);
        foreach (Transform child in root)
        {
            TrySetTagRecursively(child, tag);
        }
    }

    private static void TrySetTag(GameObject gameObject, string tag)
    {
        try
        {
            // Assigning a tag that is not defined in the project throws UnityException.
            gameObject.tag = tag;
        }
        catch (UnityException)
        {
            // Leave the default untagged value if the tag is unavailable.
        }
    }
}

/// <summary>
/// BepInEx loads this only when REPOLib is present.
/// </summary>
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
internal sealed class RenraVoPlugin : BaseUnityPlugin
{
    internal const string PluginGuid = "belririx.renravo";
    internal const string PluginName = "RenraVo";
    internal const string PluginVersion = "4.0.6";
    internal const string TemplatePrefabName = "RenraVoPrefab";
    /// <summary>
    /// These resolve private fields of EnemyContent by name when the type initializes.
    /// RegisterEnemy writes the setup and spawn list through them.
    /// </summary>
    private static readonly FieldInfo EnemySetupField = AccessTools.Field(typeof(EnemyContent), "_setup")!;
    private static readonly FieldInfo SpawnObjectsField = AccessTools.Field(typeof(EnemyContent), "_spawnObjects")!;
    /// <summary>
    /// Kept static, so a second Awake reuses the same Harmony instance instead of creating another
    /// one.
    /// </summary>
    private static Harmony? _harmony;
    private static bool _registered;

    internal static ManualLogSource Log { get; private set; } = null!;
    internal static string PluginDirectory { get; private set; } = string.Empty;

    private void Awake()
    {
        // Log is set first, because the bootstrap's error handler reads RenraVoPlugin.Log.
        Log = Logger;
        PluginDirectory = System.IO.Path.GetDirectoryName(Info.Location) ?? string.Empty;
        // Unity's DontDestroyOnLoad only works on root objects, hence the unparenting. Keeping
        // this object alive also keeps the audio-loading coroutine it starts running across scene
        // loads.
        transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(gameObject);
        _harmony ??= new Harmony(PluginGuid);
        // The guards are patched before RegisterEnemy creates the template, so they are already in
        // place when the template's components exist.
        PatchTemplateGuards(_harmony);
        StartCoroutine(BrackenAudioBank.LoadAudioAsync(PluginDirectory, Logger));
        RegisterEnemy();
        Logger.LogInfo($"Loaded {PluginName} v{PluginVersion}");
    }

    private void RegisterEnemy()
    {
        if (_registered)
        {
            return;
        }

        // This template is the only object handed to REPOLib to spawn.
        var template = BrackenTemplateBootstrap.CreateTemplate(Logger);

        var rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
        rarityPreset.hideFlags = HideFlags.HideAndDontSave;
        rarityPreset.name = "Rarity - RenraVo";
        rarityPreset.chance = 100.0f;

        var setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.hideFlags = HideFlags.HideAndDontSave;
        setup.name = "Enemy - RenraVo";
        // setup.spawnObjects stays empty. The spawn list is written into EnemyContent through the
        // private field instead.
        setup.spawnObjects = new List<PrefabRef>();
        setup.levelsCompletedCondition = false;
        setup.levelsCompletedMin = 0;
        setup.levelsCompletedMax = 10;
        setup.rarityPreset = rarityPreset;
        setup.runsPlayed = 0;

        var enemyContent = ScriptableObject.CreateInstance<EnemyContent>();
        enemyContent.hideFlags = HideFlags.HideAndDontSave;
        enemyContent.name = "EnemyContentRenraVo";
        EnemySetupField.SetValue(enemyContent, setup);
        // The list holds the template GameObject itself, so spawned enemies are copies of it.
        SpawnObjectsField.SetValue(enemyContent, new List<GameObject> { template });
        REPOLib.Modules.Enemies.RegisterEnemy(enemyContent);

        _registered = true;
        Logger.LogInfo("Registered RenraVo through REPOLib.");
    }

    /// <summary>
    /// Installs ten prefixes on the lifecycle methods of EnemyParent, Enemy, EnemyNavMeshAgent and
    /// both enemy states. A prefix returning false makes Harmony skip the original method.
    /// </summary>
    private static void PatchTemplateGuards(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(EnemyParent), "Awake"),
            prefix: new HarmonyMethod(typeof(RenraVoPlugin), nameof(SkipTemplateEnemyParentAwake)));
        harmony.Patch(
            AccessTools.Method(typeof(EnemyParent), "Update"),
            prefix: new HarmonyMethod(typeof(RenraVoPlugin), nameof(SkipTemplateEnemyParentUpdate)));
        harmony.Patch(
            AccessTools.Method(typeof(Enemy), "Awake"),
            prefix: new HarmonyMethod(typeof(RenraVoPlugin), nameof(SkipTemplateEnemyAwake)));
        harmony.Patch(
            AccessTools.Method(typeof(Enemy), "Start"),
            prefix: new HarmonyMethod(typeof(RenraVoPlugin), nameof(SkipTemplateEnemyStart)));
        harmony.Patch(
            AccessTools.Method(typeof(Enemy), "Update"),
            prefix: new HarmonyMethod(typeof(RenraVoPlugin), nameof(SkipTemplateEnemyUpdate)));
        harmony.Patch(
            AccessTools.Method(typeof(EnemyNavMeshAgent), "Awake"),
            prefix: new HarmonyMethod(typeof(RenraVoPlugin), nameof(SkipTemplateEnemyNavMeshAgentAwake)));
        harmony.Patch(
            AccessTools.Method(typeof(EnemyNavMeshAgent), "OnEnable"),
            prefix: new HarmonyMethod(typeof(RenraVoPlugin), nameof(SkipTemplateEnemyNavMeshAgentOnEnable)));
        harmony.Patch(
            AccessTools.Method(typeof(EnemyNavMeshAgent), "Update"),
            prefix: new HarmonyMethod(typeof(RenraVoPlugin), nameof(SkipTemplateEnemyNavMeshAgentUpdate)));
        harmony.Patch(
            AccessTools.Method(typeof(EnemyStateSpawn), "Update"),
            prefix: new HarmonyMethod(typeof(RenraVoPlugin), nameof(SkipTemplateEnemyStateSpawnUpdate)));
        harmony.Patch(
            AccessTools.Method(typeof(EnemyStateStunned), "Update"),
            prefix: new HarmonyMethod(typeof(RenraVoPlugin), nameof(SkipTemplateEnemyStateStunnedUpdate)));
    }

    /// <summary>
    /// Each prefix below receives the patched component through Harmony's __instance parameter. It
    /// returns false only for objects under the template container, so the game's code never runs
    /// on the template.
    /// </summary>
    private static bool SkipTemplateEnemyParentAwake(EnemyParent __instance)
    {
        return !BrackenTemplateBootstrap.IsTemplateInstance(__instance.gameObject);
    }

    private static bool SkipTemplateEnemyParentUpdate(EnemyParent __instance)
    {
        return !BrackenTemplateBootstrap.IsTemplateInstance(__instance.gameObject);
    }

    private static bool SkipTemplateEnemyAwake(Enemy __instance)
    {
        return !BrackenTemplateBootstrap.IsTemplateInstance(__instance.gameObject);
    }

    private static bool SkipTemplateEnemyStart(Enemy __instance)
    {
        return !BrackenTemplateBootstrap.IsTemplateInstance(__instance.gameObject);
    }

    private static bool SkipTemplateEnemyUpdate(Enemy __instance)
    {
        return !BrackenTemplateBootstrap.IsTemplateInstance(__instance.gameObject);
    }

    private static bool SkipTemplateEnemyNavMeshAgentAwake(EnemyNavMeshAgent __instance)
    {
        return !BrackenTemplateBootstrap.IsTemplateInstance(__instance.gameObject);
    }

    private static bool SkipTemplateEnemyNavMeshAgentOnEnable(EnemyNavMeshAgent __instance)
    {
        return !BrackenTemplateBootstrap.IsTemplateInstance(__instance.gameObject);
    }

    private static bool SkipTemplateEnemyNavMeshAgentUpdate(EnemyNavMeshAgent __instance)
    {
        return !BrackenTemplateBootstrap.IsTemplateInstance(__instance.gameObject);
    }

    private static bool SkipTemplateEnemyStateSpawnUpdate(EnemyStateSpawn __instance)
    {
        return !BrackenTemplateBootstrap.IsTemplateInstance(__instance.gameObject);
    }

    private static bool SkipTemplateEnemyStateStunnedUpdate(EnemyStateStunned __instance)
    {
        return !BrackenTemplateBootstrap.IsTemplateInstance(__instance.gameObject);
    }
}
