// Stand-in for R.E.P.O.'s own classes (Assembly-CSharp.dll, global namespace), the game: plain. It holds
// the members that src/ calls and what a host needs to build a level, spawn an enemy and have players.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;

public enum EnemyState { None, Spawn, Roaming, ChaseSlow, ChasePrepare, Chase, Sneak, Despawn }

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    internal static readonly List<EnemyParent> SpawnedParents = new();

    public string enemyName;
    public Difficulty difficulty;
    public float actionMultiplier = 1f;
    public float overchargeMultiplier = 1f;
    public GameObject EnableObject;
    public Enemy Enemy;
    public LevelPoint firstSpawnPoint;
    public bool SetupDone;
    public bool Spawned;
    public float SpawnedTimeMin;
    public float SpawnedTimeMax;
    public float DespawnedTimeMin;
    public float DespawnedTimeMax;
    public float SpawnedTimerPauseTimer;

    // Until the level spawns it, an enemy waits despawned.
    private void Awake()
    {
        Spawned = false;
        Enemy.CurrentState = EnemyState.Despawn;
    }

    private void Update()
    {
        SpawnedTimerPauseTimer = Mathf.Max(0f, SpawnedTimerPauseTimer - Time.deltaTime);
    }

    public void SpawnedTimerPause(float time) => SpawnedTimerPauseTimer = time;

    public void Spawn()
    {
        Spawned = true;
        EnableObject.SetActive(true);
        Enemy.CurrentState = EnemyState.Spawn;
        if (!SpawnedParents.Contains(this))
        {
            SpawnedParents.Add(this);
        }
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public PhotonView PhotonView;
    public EnemyNavMeshAgent NavMeshAgent;
    public bool HasNavMeshAgent;
    public EnemyStateSpawn StateSpawn;
    public bool HasStateSpawn;
    public EnemyStateStunned StateStunned;
    public bool HasStateStunned;
    public bool MasterClient;
    public PlayerAvatar TargetPlayerAvatar;
    public int TargetPlayerViewID;
    public LayerMask VisionMask;
    public Transform CenterTransform;
    public Transform KillLookAtTransform;
    public Transform CustomValuableSpawnTransform;
    public EnemyState CurrentState;

    private void Awake()
    {
        MasterClient = !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;
    }

    // The game's own per-frame upkeep of an enemy is not part of the stand-in.
    private void Start()
    {
    }

    private void Update()
    {
    }

    public bool IsStunned() => HasStateStunned && StateStunned.stunTimer > 0f;
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public UnityEngine.AI.NavMeshAgent Agent;
    public bool updateRotation = true;
    public float StopTimer;

    private void Awake()
    {
        Agent = GetComponent<UnityEngine.AI.NavMeshAgent>();
    }

    private void OnEnable()
    {
        Agent.isStopped = StopTimer > 0f;
    }

    private void Update()
    {
        StopTimer = Mathf.Max(0f, StopTimer - Time.deltaTime);
        Agent.isStopped = StopTimer > 0f;
    }

    // Holds the agent still for the given time.
    public void Stop(float time)
    {
        StopTimer = time;
        Agent.isStopped = time > 0f;
    }

    public void UpdateAgent(float speed, float acceleration)
    {
        Agent.speed = speed;
        Agent.acceleration = acceleration;
    }

    public void SetDestination(Vector3 destination) => Agent.SetDestination(destination);
}

public class EnemyStateSpawn : MonoBehaviour
{
    public Enemy Enemy;
    public UnityEvent OnSpawn = new();
    private bool _spawnInvoked;

    // OnSpawn once each time the enemy enters Spawn.
    private void Update()
    {
        if (Enemy.CurrentState != EnemyState.Spawn)
        {
            _spawnInvoked = false;
        }
        else if (!_spawnInvoked)
        {
            _spawnInvoked = true;
            OnSpawn.Invoke();
        }
    }
}

public class EnemyStateStunned : MonoBehaviour
{
    public Enemy enemy;
    public float stunTimer;

    private void Update()
    {
        stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime);
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex) => health = Math.Max(0, health - damage);
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerAvatar : MonoBehaviour
{
    public PlayerHealth playerHealth;
    public PlayerDeathHead playerDeathHead;
    public PlayerVisionTarget PlayerVisionTarget;
    public PhotonView photonView;
    public bool isDisabled;
    public bool deadSet;
    public float enemyVisionFreezeTimer;

    public void PlayerDeath(int enemyIndex)
    {
        deadSet = true;
        isDisabled = true;
        playerDeathHead.triggered = true;
        playerDeathHead.transform.position = PlayerVisionTarget.VisionTransform.position;
    }

    public void EnemyVisionFreezeTimerSet(float time) => enemyVisionFreezeTimer = time;
}

public class PlayerDeathHead : MonoBehaviour
{
    public bool triggered;
    public float spectatedTimer;
    private Transform _follow;
    private Vector3 _releasePosition;
    private Quaternion _releaseRotation;
    private float _overrideTimer;

    private void Update()
    {
        spectatedTimer = Mathf.Max(0f, spectatedTimer - Time.deltaTime);
        _overrideTimer -= Time.deltaTime;
        if (_follow != null && _overrideTimer <= 0f)
        {
            OverridePositionRotationReset();
        }
        else if (_follow != null)
        {
            transform.position = _follow.position;
        }
    }

    public void OverrideSpectated(float time) => spectatedTimer = time;

    public void OverrideSpectatedReset() => spectatedTimer = 0f;

    // The head follows the transform for the given time, then rests at the release position.
    public void OverridePositionRotation(Transform follow, Vector3 releasePosition, Quaternion releaseRotation, float time)
    {
        _follow = follow;
        _releasePosition = releasePosition;
        _releaseRotation = releaseRotation;
        _overrideTimer = time;
        transform.position = follow.position;
    }

    public void OverridePositionRotationReset()
    {
        if (_follow == null)
        {
            return;
        }

        _follow = null;
        transform.position = _releasePosition;
        transform.rotation = _releaseRotation;
    }
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
    public bool inStartRoom;
    public RoomVolume Room;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public List<LevelPoint> LevelPathPoints = new();
    public bool Generated;

    private void Awake() => Instance = this;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }

    public static GameDirector instance;
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new();

    private void Awake() => instance = this;
}

public static class GameManager
{
    // 0: single player, 1: multiplayer.
    public static int gameMode;

    public static bool Multiplayer() => gameMode == 1;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake() => instance = this;
}

public class RarityPreset : ScriptableObject
{
    public float chance;
}

public class PrefabRef
{
    public GameObject Prefab;
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects;
    public bool levelsCompletedCondition;
    public int levelsCompletedMin;
    public int levelsCompletedMax;
    public int runsPlayed;
    public RarityPreset rarityPreset;
}

public static class SemiFunc
{
    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default");

    public static int EnemyGetIndex(Enemy enemy) => EnemyParent.SpawnedParents.IndexOf(enemy.EnemyParent);

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance.PlayerList;

    public static bool RunIsLobbyMenu() => false;

    public static bool MenuLevel() => false;

    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !GameManager.Multiplayer() || info.Sender is { IsMasterClient: true };

    // A random level point between the distances from the position.
    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance) =>
        PickRandom(LevelGenerator.Instance.LevelPathPoints.Where(p => InRange(Vector3.Distance(p.transform.position, position), minDistance, maxDistance)));

    // A random level point between the distances from the player closest to the position.
    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly)
    {
        var player = PlayerGetList().Where(p => !p.isDisabled).OrderBy(p => Vector3.Distance(p.transform.position, position)).FirstOrDefault();
        return player == null ? null : PickRandom(LevelGenerator.Instance.LevelPathPoints.Where(p =>
            (!startRoomOnly || p.inStartRoom) && InRange(Vector3.Distance(p.transform.position, player.transform.position), minDistance, maxDistance)));
    }

    // The level point furthest from the players among those at least the distance from the position.
    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance) =>
        LevelGenerator.Instance.LevelPathPoints.Where(p => Vector3.Distance(p.transform.position, position) >= minDistance)
            .OrderByDescending(p => PlayerGetList().Where(player => !player.isDisabled).Select(player => Vector3.Distance(p.transform.position, player.transform.position)).DefaultIfEmpty(float.MaxValue).Min())
            .FirstOrDefault();

    private static bool InRange(float distance, float min, float max) => distance >= min && distance <= max;

    private static LevelPoint PickRandom(IEnumerable<LevelPoint> points)
    {
        var list = points.ToList();
        return list.Count == 0 ? null : list[UnityEngine.Random.Range(0, list.Count)];
    }
}
