/*
 * Runs one enemy's behaviour as a timed state machine and keeps other clients in step with it. The
 * host, or a single-player game, runs TickHostLogic each frame. It moves through spawn intro,
 * stalking, evading, anger, kill, head carrying and cooldown, using player sight checks and scored
 * level points to choose where to go. Remote clients make no decisions: they receive state, timer,
 * target view id, rotation and the stare-down flag through OnPhotonSerializeView, ease toward that
 * rotation and drive only visuals and audio. Initialize must run first, and nothing ticks until
 * HandleSpawnEvent has reset the state at least once.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace RenraVo
{
    /// <summary>
    /// Holds the per-enemy behaviour state; the helper components it drives are supplied through
    /// Initialize rather than looked up.
    /// </summary>
    internal sealed class BrackenFlowermanBrain : MonoBehaviour, IPunObservable
    {
        /// <summary>
        /// Maximum range at which a player counts as looking at the enemy, and the farthest a stalk
        /// point may be from the enemy.
        /// </summary>
        private const float SightDistance = 30f;
        /// <summary>
        /// Horizontal reach for starting a kill; IsPlayerWithinKillReach also requires a vertical
        /// gap of at most 2.4.
        /// </summary>
        private const float KillDistance = 3.05f;
        private const float SpawnIntroTime = 1.5f;
        private const float StandUpTime = 0.7f;
        private const float KillAnimationTime = 3f;
        /// <summary>
        /// Seconds a head may be carried before it is released where the enemy stands; the same
        /// value is also passed as the distance argument of the fallback carry-point search.
        /// </summary>
        private const float CarryHeadTime = 10f;

        /// <summary>
        /// These references are assigned only in Initialize; Update and HandleSpawnEvent return
        /// early through _initialized until then.
        /// </summary>
        private EnemyParent _enemyParent = null!;
        private Enemy _enemy = null!;
        private EnemyNavMeshAgent _enemyNavMeshAgent = null!;
        private BrackenShadowVisual _visual = null!;
        private BrackenAudioController _audio = null!;
        private Transform _centerTransform = null!;
        private NavMeshAgent _navMeshAgent = null!;

        /// <summary>
        /// On the host this is the authoritative state; on remote clients it is overwritten by each
        /// received stream.
        /// </summary>
        private BrackenState _state;
        private PlayerAvatar? _targetPlayer;
        private PlayerAvatar? _killPlayer;
        private PlayerDeathHead? _carriedHead;
        /// <summary>
        /// Written by the host in SyncNetworkState and read from the stream on remote clients,
        /// which slerp toward it.
        /// </summary>
        private Quaternion _networkRotation;
        private float _stateTimer;
        /// <summary>
        /// Grows in AddToAngerMeter while stalking close or staring down; while in the Anger state
        /// it drains at one per second and its reaching zero ends the chase.
        /// </summary>
        private float _angerMeter;
        /// <summary>
        /// Accumulates added anger so a random anger roll happens only once the running total
        /// passes 1.
        /// </summary>
        private float _angerCheckInterval;
        /// <summary>
        /// Time spent in the current evade; it gates look re-rolls, the stare-down hold and the
        /// return to stalking.
        /// </summary>
        private float _evadeStealthTimer;
        private float _decisionTimer;
        private float _killDamageTimer;
        private float _currentSpeed;
        private float _localVelX;
        private float _localVelZ;
        /// <summary>
        /// Timer the visuals read on remote clients; on the host it mirrors _stateTimer.
        /// </summary>
        private float _remoteStateTimer;
        private int _timesThreatened;
        private int _timesFoundSneaking;
        /// <summary>
        /// Threshold for the stare-down roll in HandleLookTrigger; it rises by one per failed roll
        /// and drops to -6 after a success.
        /// </summary>
        private int _stareDownChanceIncrease;
        /// <summary>
        /// Photon view id of the target, or -1 for none; remote clients resolve it back to a player
        /// in UpdateRemoteTarget.
        /// </summary>
        private int _networkTargetViewId = -1;
        /// <summary>
        /// Set only by HandleSpawnEvent, so an enemy that was initialized but never spawned does
        /// nothing in Update.
        /// </summary>
        private bool _spawnInitialized;
        private bool _evadeModeStareDown;
        private bool _killDamageApplied;
        private bool _initialized;
        /// <summary>
        /// Position at the end of the previous frame; UpdateVisuals turns the difference into a
        /// velocity for the pose.
        /// </summary>
        private Vector3 _lastPosition;
        private Vector3 _carryDestination;

        /// <summary>
        /// Must be called once before any other method; it caches the Unity NavMeshAgent that the
        /// visuals read velocity from and that EnsureSpawnRuntimeReady places on the mesh.
        /// </summary>
        internal void Initialize(EnemyParent enemyParent, Enemy enemy, EnemyNavMeshAgent enemyNavMeshAgent, BrackenShadowVisual visual, BrackenAudioController audio, Transform centerTransform)
        {
            _enemyParent = enemyParent;
            _enemy = enemy;
            _enemyNavMeshAgent = enemyNavMeshAgent;
            _visual = visual;
            _audio = audio;
            _centerTransform = centerTransform;
            _navMeshAgent = RepoEnemyAccess.GetAgent(enemyNavMeshAgent);
            _networkRotation = transform.rotation;
            _lastPosition = transform.position;
            _initialized = true;
        }

        internal void HandleSpawnEvent()
        {
            if (!_initialized)
            {
                return;
            }

            // Visuals, audio and the nav agent are readied before the reset so the Stop call below
            // acts on an agent that is on the mesh when one was found.
            EnsureSpawnRuntimeReady();
            // Releases any held head before the reference is cleared, so its spectate override is
            // reset rather than left in place.
            ReleaseCarriedHead(false);
            _state = BrackenState.SpawnIntro;
            _stateTimer = SpawnIntroTime;
            _angerMeter = 0f;
            _angerCheckInterval = 0f;
            _evadeStealthTimer = 0f;
            _decisionTimer = 0f;
            // Kill damage delay; BeginKill sets its own 0.3 s value before it is used.
            _killDamageTimer = 0.45f;
            _currentSpeed = 0f;
            _timesThreatened = 0;
            _timesFoundSneaking = 0;
            _stareDownChanceIncrease = 0;
            _spawnInitialized = true;
            _evadeModeStareDown = false;
            _killDamageApplied = false;
            _targetPlayer = null;
            _killPlayer = null;
            _carriedHead = null;
            _carryDestination = transform.position;
            _networkTargetViewId = -1;
            // Clears the target on the shared enemy component as well, so other systems see no
            // target right after a spawn.
            RepoEnemyAccess.SetTargetPlayer(_enemy, null, -1);
            _enemy.CurrentState = EnemyState.Spawn;
            _enemyNavMeshAgent.Stop(0.2f);
            _audio.StopAll();
            _lastPosition = transform.position;
        }

        private void Update()
        {
            if (!_initialized)
            {
                return;
            }

            // Outside the main gameplay state, such as in lobby or menu levels or before
            // generation, all sounds are stopped and no logic runs.
            if (!IsGameplayReady())
            {
                _audio.StopAll();
                return;
            }

            if (!_spawnInitialized)
            {
                return;
            }

            // Non-master clients only replay what the host sent; running host logic here would
            // make them take their own decisions.
            if (GameManager.Multiplayer() && !RepoEnemyAccess.GetMasterClient(_enemy))
            {
                // With a factor of 14·dt, at 60 fps each frame covers about 23% of the remaining
                // angle, smoothing the rotation between network updates.
                transform.rotation = Quaternion.Slerp(transform.rotation, _networkRotation, Time.deltaTime * 14f);
                UpdateRemoteTarget();
                UpdateVisuals(_state, _remoteStateTimer);
                _lastPosition = transform.position;
                return;
            }

            TickHostLogic();
            UpdateVisuals(_state, _stateTimer);
            // Stored after the visuals so the next frame's delta spans exactly one frame of
            // movement.
            _lastPosition = transform.position;
        }

        private void TickHostLogic()
        {
            // While not spawned or while despawning, sounds are silenced and the state is left as
            // is.
            if (!RepoEnemyAccess.GetSpawned(_enemyParent) || _enemy.CurrentState == EnemyState.Despawn)
            {
                _audio.StopAll();
                return;
            }

            // A stun forces Evade, keeps at least 0.5 s on the timer and raises anger to at least
            // 6, so anger is already high once the stun ends.
            if (_enemy.IsStunned())
            {
                _state = BrackenState.Evade;
                _stateTimer = Mathf.Max(_stateTimer, 0.5f);
                _angerMeter = Mathf.Max(_angerMeter, 6f);
                _enemyNavMeshAgent.Stop(0.1f);
                FaceClosestPlayer(12f);
                SyncNetworkState();
                return;
            }

            // The timer only counts down while positive, so it settles just below zero and the "<=
            // 0" checks keep holding until a state sets it again.
            if (_stateTimer > 0f)
            {
                _stateTimer -= Time.deltaTime;
            }

            // The sight check runs before the state switch so a transition caused by being seen is
            // ticked in the new state on the same frame.
            var observed = TryGetObservedPlayer(out var observedPlayer);
            if (_state == BrackenState.Stalk && observed)
            {
                EnterEvade(observedPlayer);
            }
            else if (_state == BrackenState.Evade && observed && _evadeStealthTimer > 0.5f)
            {
                HandleLookTrigger(observedPlayer!);
            }

            switch (_state)
            {
                case BrackenState.SpawnIntro:
                    TickSpawnIntro();
                    break;
                case BrackenState.Stalk:
                    TickStalk();
                    break;
                case BrackenState.Evade:
                    TickEvade(observedPlayer, observed);
                    break;
                case BrackenState.Anger:
                    TickAnger();
                    break;
                case BrackenState.Kill:
                    TickKill();
                    break;
                case BrackenState.CarryHead:
                    TickCarryHead();
                    break;
                case BrackenState.Cooldown:
                    TickCooldown();
                    break;
            }

            // Copied every host tick so the stream and the shared enemy target carry this frame's
            // values.
            SyncNetworkState();
        }

        private void TickSpawnIntro()
        {
            // Holds still for SpawnIntroTime (1.5 s) and then starts stalking.
            _enemyNavMeshAgent.Stop(0.25f);
            _enemy.CurrentState = EnemyState.Spawn;
            if (_stateTimer <= 0f)
            {
                EnterStalk();
            }
        }

        private void TickStalk()
        {
            _enemy.CurrentState = EnemyState.Sneak;
            // The closest player is chosen again every frame, so the stalk target can switch as
            // players move.
            _targetPlayer = GetClosestValidPlayer();
            if (_targetPlayer == null)
            {
                Wander();
                return;
            }

            FacePlayer(_targetPlayer, 6f);
            // Destinations are recomputed every 0.4 s rather than each frame, because the point
            // search scans every level path point.
            if (_decisionTimer <= 0f)
            {
                _decisionTimer = 0.4f;
                if (TryFindStalkDestination(_targetPlayer, out var destination))
                {
                    SetMoveDestination(destination, 6f, 48f);
                }
            }
            else
            {
                _decisionTimer -= Time.deltaTime;
            }

            // Lingering within 3 m adds 0.3 anger per second; the meter passes 0.4 after about 1.3
            // s and the first anger roll follows after about 3.3 s more.
            if (Vector3.Distance(transform.position, _targetPlayer.transform.position) < 3f)
            {
                AddToAngerMeter(Time.deltaTime * 0.3f);
            }
        }

        private void TickEvade(PlayerAvatar? observedPlayer, bool observed)
        {
            _enemy.CurrentState = EnemyState.ChaseSlow;
            // Prefers the player who is watching, then the previous target, then the closest
            // player.
            _targetPlayer = observedPlayer ?? _targetPlayer ?? GetClosestValidPlayer();
            if (_targetPlayer == null)
            {
                EnterStalk();
                return;
            }

            _evadeStealthTimer += Time.deltaTime;
            FacePlayer(_targetPlayer, 10f);

            // In stare-down mode the enemy holds still for the first 1.25 s of evade time and
            // gains 1.5 anger per second, so about 0.67 s of staring fills the roll interval once.
            var holdStillUntil = _evadeModeStareDown ? 1.25f : 0f;
            if (_evadeModeStareDown && _evadeStealthTimer < holdStillUntil)
            {
                _enemyNavMeshAgent.Stop(0.1f);
                AddToAngerMeter(Time.deltaTime * 1.5f);
            }
            else
            {
                // Clearing the flag makes a stare-down happen once; only a later successful roll
                // in HandleLookTrigger sets it again.
                _evadeModeStareDown = false;
                if (_decisionTimer <= 0f)
                {
                    _decisionTimer = 0.33f;
                    if (TryFindEvadeDestination(_targetPlayer, out var destination))
                    {
                        // Speed rises by 4.25·dt only on decision ticks, about three per second,
                        // so at 60 fps it gains about 0.21 per second; the 2.5 floor in the call
                        // below sets the pace for several seconds.
                        _currentSpeed = Mathf.Clamp(_currentSpeed + Time.deltaTime * 4.25f, 0f, 6f);
                        SetMoveDestination(destination, Mathf.Max(_currentSpeed, 2.5f), 70f);
                    }
                }
                else
                {
                    _decisionTimer -= Time.deltaTime;
                }
            }

            // When the find count is a multiple of 3 the evade lasts 24 s, otherwise 11 s; with
            // counts 1 and 2 it is 11 s and with 3 it is 24 s. It ends only on a frame when nobody
            // is watching.
            var evadeDurationRequirement = _timesFoundSneaking % 3 != 0 ? 11f : 24f;
            if (!observed && _evadeStealthTimer >= evadeDurationRequirement)
            {
                EnterStalk();
            }
        }

        private void TickAnger()
        {
            // Keeps the existing target if one is set; Evade is the fallback when no valid player
            // remains.
            _targetPlayer ??= GetClosestValidPlayer();
            if (_targetPlayer == null)
            {
                EnterEvade(null);
                return;
            }

            // Stand-up phase: for StandUpTime (0.7 s) the enemy turns toward the target without
            // moving.
            if (_stateTimer > 0f)
            {
                _enemy.CurrentState = EnemyState.ChasePrepare;
                _enemyNavMeshAgent.Stop(0.1f);
                FacePlayer(_targetPlayer, 12f);
                return;
            }

            _enemy.CurrentState = EnemyState.Chase;
            // Speed climbs 1.2 per second between 3 and 12, so starting from 3 it reaches the cap
            // after 7.5 s of chasing.
            _currentSpeed = Mathf.Clamp(_currentSpeed + Time.deltaTime * 1.2f, 3f, 12f);
            SetMoveDestination(_targetPlayer.transform.position, _currentSpeed, 100f);
            FacePlayer(_targetPlayer, 18f);

            if (IsPlayerWithinKillReach(_targetPlayer))
            {
                BeginKill(_targetPlayer);
                return;
            }

            // Entering with at least 6 anger gives roughly six seconds of chase after the
            // stand-up, unless the target comes within reach first.
            _angerMeter -= Time.deltaTime;
            if (_angerMeter <= 0f)
            {
                EnterEvade(_targetPlayer);
            }
        }

        private void TickKill()
        {
            _enemy.CurrentState = EnemyState.Chase;
            // Pauses the enemy's spawned timer each frame during the kill.
            _enemyParent.SpawnedTimerPause(0.75f);
            _enemyNavMeshAgent.Stop(0.2f);

            if (_killPlayer != null)
            {
                FacePlayer(_killPlayer, 24f);
            }

            // Damage lands once, 0.3 s after BeginKill, and only if the player is still enabled;
            // the flag prevents a second kill on later frames.
            _killDamageTimer -= Time.deltaTime;
            if (!_killDamageApplied && _killDamageTimer <= 0f && _killPlayer != null && !RepoEnemyAccess.IsDisabled(_killPlayer))
            {
                var enemyIndex = SemiFunc.EnemyGetIndex(_enemy);
                // A 9999 hit followed by an explicit death call, both credited to this enemy's
                // index.
                _killPlayer.playerHealth.HurtOther(9999, _killPlayer.transform.position, false, enemyIndex);
                _killPlayer.PlayerDeath(enemyIndex);
                _killPlayer.EnemyVisionFreezeTimerSet(0.75f);
                _audio.PlayCrack();
                _killDamageApplied = true;
            }

            // Once the victim is marked dead and their death head is triggered, the kill hands
            // over to carrying that head; otherwise the state ends after KillAnimationTime (3 s).
            if (_killDamageApplied && _killPlayer != null && RepoEnemyAccess.IsDeadSet(_killPlayer) && _killPlayer.playerDeathHead != null && RepoEnemyAccess.IsTriggered(_killPlayer.playerDeathHead))
            {
                BeginCarryHead(_killPlayer.playerDeathHead);
                return;
            }

            if (_stateTimer <= 0f)
            {
                EnterCooldown();
            }
        }

        private void TickCarryHead()
        {
            _enemy.CurrentState = EnemyState.ChaseSlow;
            _enemyParent.SpawnedTimerPause(1f);
            _enemyNavMeshAgent.Stop(0f);

            // If the head is gone or no longer triggered it is released in place without a drop
            // position, and the enemy cools down.
            if (_carriedHead == null || !RepoEnemyAccess.IsTriggered(_carriedHead))
            {
                ReleaseCarriedHead(false);
                EnterCooldown();
                return;
            }

            // Spectate and position overrides are refreshed each frame, which keeps the head
            // pinned to the carry anchor while it moves.
            _carriedHead.OverrideSpectated(0.4f);
            _carriedHead.OverridePositionRotation(_visual.CarryAnchorTransform, _carryDestination, transform.rotation, 0.12f);

            // The destination is pushed to the agent only every 0.25 s; the head is carried at
            // 7.25 speed.
            if (_decisionTimer <= 0f)
            {
                _decisionTimer = 0.25f;
                SetMoveDestination(_carryDestination, 7.25f, 54f);
            }
            else
            {
                _decisionTimer -= Time.deltaTime;
            }

            FacePosition(_carryDestination, 16f);
            // The head is dropped within 1.35 m of the goal or after CarryHeadTime (10 s),
            // whichever comes first.
            if (Vector3.Distance(transform.position, _carryDestination) <= 1.35f || _stateTimer <= 0f)
            {
                ReleaseCarriedHead(true);
                EnterCooldown();
            }
        }

        private void TickCooldown()
        {
            _enemy.CurrentState = EnemyState.Roaming;
            _enemyNavMeshAgent.Stop(0.2f);
            // Stands still for 2 s facing the nearest player, then evades from that player.
            FaceClosestPlayer(10f);

            if (_stateTimer <= 0f)
            {
                EnterEvade(GetClosestValidPlayer());
            }
        }

        private void EnterStalk()
        {
            _state = BrackenState.Stalk;
            _stateTimer = 0f;
            _decisionTimer = 0f;
            _evadeStealthTimer = 0f;
            // Speed is reset for the next state; stalking itself moves at a fixed 6 through
            // SetMoveDestination.
            _currentSpeed = 6f;
            _enemy.CurrentState = EnemyState.Sneak;
        }

        private void EnterCooldown()
        {
            _state = BrackenState.Cooldown;
            _stateTimer = 2f;
            _killPlayer = null;
            _killDamageApplied = false;
        }

        private void EnterEvade(PlayerAvatar? focusPlayer)
        {
            _state = BrackenState.Evade;
            _stateTimer = 0f;
            _decisionTimer = 0f;
            _evadeStealthTimer = 0f;
            _evadeModeStareDown = false;
            _currentSpeed = 0f;
            // The find counter rises only when there is someone to evade from, and its value picks
            // the evade duration in TickEvade.
            _targetPlayer = focusPlayer ?? GetClosestValidPlayer();
            if (_targetPlayer != null)
            {
                _timesFoundSneaking++;
            }

            _enemy.CurrentState = EnemyState.ChaseSlow;
            _enemyNavMeshAgent.Stop(0.1f);
        }

        private void EnterAnger()
        {
            _state = BrackenState.Anger;
            _stateTimer = StandUpTime;
            _currentSpeed = 3f;
            // Anger is raised to at least 6, which sets how long the chase lasts before TickAnger
            // drains it to zero.
            _angerMeter = Mathf.Max(_angerMeter, 6f);
            _enemy.CurrentState = EnemyState.ChasePrepare;
        }

        private void BeginKill(PlayerAvatar player)
        {
            _state = BrackenState.Kill;
            _stateTimer = KillAnimationTime;
            // Short delay before damage lands, letting the kill pose start first; the victim's
            // enemy vision is frozen briefly at the same time.
            _killDamageTimer = 0.3f;
            _killDamageApplied = false;
            _killPlayer = player;
            _enemyNavMeshAgent.Stop(0.3f);
            _killPlayer.EnemyVisionFreezeTimerSet(0.45f);
        }

        private void BeginCarryHead(PlayerDeathHead head)
        {
            _carriedHead = head;
            _killPlayer = null;
            _killDamageApplied = false;
            _state = BrackenState.CarryHead;
            _stateTimer = CarryHeadTime;
            _decisionTimer = 0f;
            _currentSpeed = 6.5f;
            // If no scored or fallback point is found, the head is carried to a spot 3.5 m behind
            // the enemy.
            if (!TryFindHeadCarryDestination(out _carryDestination))
            {
                _carryDestination = transform.position - transform.forward * 3.5f;
            }
        }

        private void AddToAngerMeter(float amountToAdd)
        {
            // Any added anger while stunned sets the meter to 12 and skips the roll.
            var stunned = RepoEnemyAccess.GetStateStunned(_enemy);
            if (stunned != null && stunned.stunTimer > 0f)
            {
                _angerMeter = 12f;
                return;
            }

            _angerMeter += amountToAdd;
            // Below 0.4 anger nothing further happens, so brief proximity does not build up the
            // roll interval.
            if (_angerMeter <= 0.4f)
            {
                return;
            }

            // Each call adds at least 0.1·dt to the interval, so small additions still lead to a
            // roll eventually.
            _angerCheckInterval += Mathf.Max(amountToAdd, 0.1f * Time.deltaTime);
            if (_angerCheckInterval <= 1f)
            {
                return;
            }

            _angerCheckInterval = 0f;
            // The chance grows with anger: 0.09 per point, so 5 anger gives 45% and 11.2 or more
            // is certain.
            var chance = Mathf.Clamp01(0.09f * _angerMeter);
            if (Random.value < chance)
            {
                // Anger that triggers while still low counts as a threat; the growing count adds a
                // bonus, so 2 threats add 2 / 1.75 ≈ 1.14 to the meter before EnterAnger raises it
                // to at least 6.
                if (_angerMeter < 2.5f)
                {
                    _timesThreatened++;
                }

                _angerMeter += _timesThreatened / 1.75f;
                EnterAnger();
            }
        }

        private void HandleLookTrigger(PlayerAvatar player)
        {
            if (player == null)
            {
                return;
            }

            _targetPlayer = player;
            if (_evadeModeStareDown)
            {
                return;
            }

            // Random.Range with ints returns 0 to 69, so the first roll at threshold 0 can never
            // succeed. At threshold 1 the odds are 1/70, and after a success the threshold starts
            // at -6, so the next seven rolls always fail.
            var roll = Random.Range(0, 70);
            if (roll < _stareDownChanceIncrease)
            {
                _stareDownChanceIncrease = -6;
                _evadeModeStareDown = true;
            }
            else
            {
                _stareDownChanceIncrease++;
            }

            // Restarting evade time means the stare-down hold and the 11 or 24 s evade requirement
            // count from this look.
            _evadeStealthTimer = 0f;
        }

        private void UpdateVisuals(BrackenState visualState, float stateTimer)
        {
            var movementDelta = transform.position - _lastPosition;
            // Converts the frame's displacement into a local-space velocity; the 0.0001 floor
            // avoids dividing by a zero delta time.
            var localDelta = transform.InverseTransformDirection(movementDelta / Mathf.Max(Time.deltaTime, 0.0001f));
            // Each axis is lerped at 10·dt, so the pose follows velocity changes smoothly instead
            // of snapping.
            _localVelX = Mathf.Lerp(_localVelX, localDelta.x, 10f * Time.deltaTime);
            _localVelZ = Mathf.Lerp(_localVelZ, localDelta.z, 10f * Time.deltaTime);

            // Carrying a head reuses the kill pose, and cooldown falls back to the stalk pose.
            var visualPhase = visualState switch
            {
                BrackenState.SpawnIntro => BrackenVisualState.Spawn,
                BrackenState.Stalk => BrackenVisualState.Stalk,
                BrackenState.Evade => BrackenVisualState.Evade,
                BrackenState.Anger => BrackenVisualState.Anger,
                BrackenState.Kill => BrackenVisualState.Kill,
                BrackenState.CarryHead => BrackenVisualState.Kill,
                _ => BrackenVisualState.Stalk
            };

            if (_enemy.IsStunned())
            {
                visualPhase = BrackenVisualState.Stunned;
            }

            // The kill victim's vision point wins over the ordinary target as the look target.
            var visibleTarget = _killPlayer?.PlayerVisionTarget?.VisionTransform ?? _targetPlayer?.PlayerVisionTarget?.VisionTransform;
            _visual.UpdatePose(visualPhase, new Vector3(_localVelX, 0f, _localVelZ), visibleTarget, _evadeModeStareDown);

            var intensity = 0f;
            // Movement sound plays only in moving states, and for Anger only once the stand-up
            // timer has run out; remote clients pass the received timer here.
            if (visualState == BrackenState.Stalk || visualState == BrackenState.Evade || visualState == BrackenState.CarryHead || (visualState == BrackenState.Anger && stateTimer <= 0f))
            {
                // Maps agent speed from 0.1 to 6.5 onto 0 to 1, so a speed of 3.3 gives a level of
                // 0.5.
                intensity = Mathf.InverseLerp(0.1f, 6.5f, _navMeshAgent.velocity.magnitude);
            }

            _audio.SetAngerActive(visualState == BrackenState.Anger);
            _audio.SetMovementLevel(intensity);
        }

        private bool TryGetObservedPlayer(out PlayerAvatar? player)
        {
            player = null;
            // A player counts as watching only if their view direction is within about 63 degrees
            // of the enemy, where the dot is at least 0.45; among all such players the one looking
            // most directly wins.
            var bestDot = 0.45f;
            foreach (var candidate in SemiFunc.PlayerGetList())
            {
                if (candidate == null || RepoEnemyAccess.IsDisabled(candidate) || candidate.PlayerVisionTarget == null)
                {
                    continue;
                }

                var visionTransform = candidate.PlayerVisionTarget.VisionTransform;
                var toEnemy = _centerTransform.position - visionTransform.position;
                var distance = toEnemy.magnitude;
                // Players beyond SightDistance are ignored, as is a vision point that sits almost
                // on the enemy's centre, which would make the direction undefined.
                if (distance > SightDistance || distance <= 0.01f)
                {
                    continue;
                }

                var dot = Vector3.Dot(visionTransform.forward, toEnemy / distance);
                // The ray runs from the player's eyes to the enemy's centre, so walls between them
                // block detection.
                if (dot < bestDot || !HasClearRay(visionTransform.position, _centerTransform.position, distance))
                {
                    continue;
                }

                bestDot = dot;
                player = candidate;
            }

            return player != null;
        }

        private PlayerAvatar? GetClosestValidPlayer()
        {
            PlayerAvatar? closest = null;
            // Returns null when no enabled player exists; callers treat that as nobody to target.
            var closestDistance = float.MaxValue;
            foreach (var candidate in SemiFunc.PlayerGetList())
            {
                if (candidate == null || RepoEnemyAccess.IsDisabled(candidate))
                {
                    continue;
                }

                var distance = Vector3.Distance(transform.position, candidate.transform.position);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closest = candidate;
                }
            }

            return closest;
        }

        private bool TryFindStalkDestination(PlayerAvatar player, out Vector3 destination)
        {
            destination = transform.position;
            LevelPoint? best = null;
            var bestScore = float.MinValue;

            foreach (var point in LevelGenerator.Instance.LevelPathPoints)
            {
                if (point == null || point.Truck)
                {
                    continue;
                }

                var pointPosition = point.transform.position;
                var playerDistance = Vector3.Distance(pointPosition, player.transform.position);
                // Stalk points must be 4 to 18 m from the player and within SightDistance of the
                // enemy.
                if (playerDistance < 4f || playerDistance > 18f)
                {
                    continue;
                }

                var enemyDistance = Vector3.Distance(pointPosition, transform.position);
                if (enemyDistance > SightDistance)
                {
                    continue;
                }

                var hidden = !CanPlayerSeePosition(player, pointPosition + Vector3.up * 1.1f, playerDistance);
                var playerFacingPenalty = Vector3.Dot(player.PlayerVisionTarget.VisionTransform.forward, (pointPosition - player.transform.position).normalized);
                // Hidden points score +15, points the player faces lose up to 10, and nearer
                // points score higher. A hidden point behind the player (facing dot -0.5) 10 m
                // away and 20 m from the enemy scores 15 + 5 - 10 - 7 = 3.
                var score = (hidden ? 15f : 0f) - playerFacingPenalty * 10f - playerDistance - enemyDistance * 0.35f;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = point;
                }
            }

            if (best != null)
            {
                destination = best.transform.position;
                return true;
            }

            // Without a scored point, a level point 8 to 20 m away is tried; if that fails too,
            // false is returned and the caller leaves the current path unchanged.
            var fallback = SemiFunc.LevelPointGetPlayerDistance(transform.position, 8f, 20f, false);
            if (fallback != null)
            {
                destination = fallback.transform.position;
                return true;
            }

            return false;
        }

        private bool TryFindEvadeDestination(PlayerAvatar player, out Vector3 destination)
        {
            destination = transform.position;
            LevelPoint? best = null;
            var bestScore = float.MinValue;

            foreach (var point in LevelGenerator.Instance.LevelPathPoints)
            {
                if (point == null || point.Truck)
                {
                    continue;
                }

                var pointPosition = point.transform.position;
                var playerDistance = Vector3.Distance(pointPosition, player.transform.position);
                // Evade points must be at least 8 m from the player and within 45 m of the enemy.
                if (playerDistance < 8f)
                {
                    continue;
                }

                var enemyDistance = Vector3.Distance(pointPosition, transform.position);
                if (enemyDistance > 45f)
                {
                    continue;
                }

                var hidden = !CanPlayerSeePosition(player, pointPosition + Vector3.up, playerDistance);
                // Favours distance from the player and hidden spots while penalising the trip: a
                // hidden point 20 m from the player and 15 m from the enemy scores 20 + 20 - 15 =
                // 25.
                var score = playerDistance + (hidden ? 20f : 0f) - enemyDistance;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = point;
                }
            }

            if (best != null)
            {
                destination = best.transform.position;
                return true;
            }

            var fallback = SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 5f);
            if (fallback != null)
            {
                destination = fallback.transform.position;
                return true;
            }

            return false;
        }

        private void Wander()
        {
            _enemy.CurrentState = EnemyState.Roaming;
            if (_decisionTimer > 0f)
            {
                _decisionTimer -= Time.deltaTime;
                return;
            }

            // With no target, a new roaming point 5 to 25 m away is picked once per second; if
            // none exists the agent stops.
            _decisionTimer = 1f;
            var roomPoint = SemiFunc.LevelPointGet(transform.position, 5f, 25f);
            if (roomPoint != null)
            {
                SetMoveDestination(roomPoint.transform.position, 4f, 24f);
            }
            else
            {
                _enemyNavMeshAgent.Stop(0.2f);
            }
        }

        private void SetMoveDestination(Vector3 destination, float speed, float acceleration)
        {
            // Speed and acceleration are applied before the destination so the new path starts at
            // the intended pace.
            _enemyNavMeshAgent.UpdateAgent(speed, acceleration);
            _enemyNavMeshAgent.SetDestination(destination);
        }

        private void FacePlayer(PlayerAvatar player, float turnSpeed)
        {
            // Aims at the player's vision point when one exists, otherwise at their root position.
            FacePosition(player.PlayerVisionTarget != null ? player.PlayerVisionTarget.VisionTransform.position : player.transform.position, turnSpeed);
        }

        private void FaceClosestPlayer(float turnSpeed)
        {
            var closest = GetClosestValidPlayer();
            if (closest != null)
            {
                FacePlayer(closest, turnSpeed);
            }
        }

        private void FacePosition(Vector3 position, float turnSpeed)
        {
            var direction = position - transform.position;
            // Height is flattened so the enemy only yaws; a target almost directly above or below
            // is ignored to avoid a zero look direction.
            direction.y = 0f;
            if (direction.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            var target = Quaternion.LookRotation(direction.normalized, Vector3.up);
            // A slerp factor of turnSpeed·dt turns a fraction of the remaining angle each frame,
            // not a fixed number of degrees.
            transform.rotation = Quaternion.Slerp(transform.rotation, target, turnSpeed * Time.deltaTime);
        }

        private bool HasClearRay(Vector3 from, Vector3 to, float distance)
        {
            var direction = (to - from).normalized;
            var hit = Physics.Raycast(from, direction, out var raycastHit, distance, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            // Hits on the enemy's own colliders or on the current target's colliders do not count
            // as blocking, so those bodies never hide the line.
            return !hit || raycastHit.transform.IsChildOf(transform) || (_targetPlayer != null && raycastHit.transform.IsChildOf(_targetPlayer.transform));
        }

        private bool CanPlayerSeePosition(PlayerAvatar player, Vector3 position, float distance)
        {
            var visionTransform = player.PlayerVisionTarget.VisionTransform;
            var toPoint = (position - visionTransform.position).normalized;
            // A position counts as seen only if it lies within about 71 degrees of the player's
            // view direction, a dot of at least 0.32, with a clear line.
            if (Vector3.Dot(visionTransform.forward, toPoint) < 0.32f)
            {
                return false;
            }

            return HasClearRay(visionTransform.position, position, distance);
        }

        private bool TryFindHeadCarryDestination(out Vector3 destination)
        {
            destination = transform.position;
            LevelPoint? best = null;
            var bestScore = float.MinValue;

            foreach (var point in LevelGenerator.Instance.LevelPathPoints)
            {
                // Skips truck points, start-room points and points without a room or in a truck
                // room.
                if (point == null || point.Truck || RepoEnemyAccess.IsInStartRoom(point) || point.Room == null || point.Room.Truck)
                {
                    continue;
                }

                var pointPosition = point.transform.position;
                // Points with no nav mesh within 1.5 m are skipped so the carry path can end
                // there.
                if (!NavMesh.SamplePosition(pointPosition, out _, 1.5f, NavMesh.AllAreas))
                {
                    continue;
                }

                var travelDistance = Vector3.Distance(pointPosition, transform.position);
                if (travelDistance < 4f)
                {
                    continue;
                }

                var nearestPlayerDistance = float.MaxValue;
                var playerCanSee = false;
                foreach (var player in SemiFunc.PlayerGetList())
                {
                    if (player == null || RepoEnemyAccess.IsDisabled(player) || player.PlayerVisionTarget == null)
                    {
                        continue;
                    }

                    var playerDistance = Vector3.Distance(pointPosition, player.transform.position);
                    nearestPlayerDistance = Mathf.Min(nearestPlayerDistance, playerDistance);
                    if (!playerCanSee && CanPlayerSeePosition(player, pointPosition + Vector3.up * 1.15f, playerDistance))
                    {
                        playerCanSee = true;
                    }
                }

                // With no enabled players, a neutral nearest distance of 20 is used so scoring
                // still works.
                if (nearestPlayerDistance == float.MaxValue)
                {
                    nearestPlayerDistance = 20f;
                }

                // Unseen points gain 24 and seen ones lose 18. A point 15 m from the nearest
                // player and 20 m away scores 15 + 24 - 3.6 = 35.4 when hidden and 15 - 18 - 3.6 =
                // -6.6 when seen.
                var score = nearestPlayerDistance + (playerCanSee ? -18f : 24f) - travelDistance * 0.18f;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = point;
                }
            }

            if (best != null)
            {
                destination = best.transform.position;
                return true;
            }

            var fallback = SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, CarryHeadTime);
            if (fallback != null)
            {
                destination = fallback.transform.position;
                return true;
            }

            return false;
        }

        private void ReleaseCarriedHead(bool dropAtDestination)
        {
            if (_carriedHead == null)
            {
                return;
            }

            if (dropAtDestination)
            {
                var dropPosition = _carryDestination;
                // The drop spot is snapped to the nav mesh when mesh lies within 2 m, otherwise
                // the raw destination is used.
                if (NavMesh.SamplePosition(dropPosition, out var navMeshHit, 2f, NavMesh.AllAreas))
                {
                    dropPosition = navMeshHit.position;
                }

                // A final override places the head at the drop spot before the position override
                // is reset.
                _carriedHead.OverridePositionRotation(_visual.CarryAnchorTransform, dropPosition, transform.rotation, 0.02f);
                _carriedHead.OverridePositionRotationReset();
            }

            // The spectate override is reset and the reference cleared in both cases.
            _carriedHead.OverrideSpectatedReset();
            _carriedHead = null;
        }

        private bool IsGameplayReady()
        {
            return LevelGenerator.Instance != null &&
                   LevelGenerator.Instance.Generated &&
                   GameDirector.instance != null &&
                   GameDirector.instance.currentState == GameDirector.gameState.Main &&
                   !SemiFunc.RunIsLobbyMenu() &&
                   !SemiFunc.MenuLevel();
        }

        /// <summary>
        /// Builds visuals and audio lazily on the first spawn, and makes the kill look-at follow
        /// the built head.
        /// </summary>
        private void EnsureSpawnRuntimeReady()
        {
            if (!_visual.Ready)
            {
                _visual.Build();
                _enemy.KillLookAtTransform = _visual.HeadTransform;
            }

            if (!_audio.Ready)
            {
                _audio.Build();
            }

            // An agent already on the mesh needs only its wrapper enabled; otherwise it is warped
            // to mesh within 6 m, and if none is found both stay as they are.
            if (_navMeshAgent.enabled && _navMeshAgent.isOnNavMesh)
            {
                if (!_enemyNavMeshAgent.enabled)
                {
                    _enemyNavMeshAgent.enabled = true;
                }

                return;
            }

            if (NavMesh.SamplePosition(_navMeshAgent.transform.position, out var navMeshHit, 6f, NavMesh.AllAreas))
            {
                _navMeshAgent.enabled = true;
                _navMeshAgent.Warp(navMeshHit.position);
                if (!_enemyNavMeshAgent.enabled)
                {
                    _enemyNavMeshAgent.enabled = true;
                }
            }
        }

        private bool IsPlayerWithinKillReach(PlayerAvatar player)
        {
            var enemyPosition = _centerTransform.position;
            // Uses the player's vision point, or 1.1 m above their root when there is none, then
            // checks flat distance against KillDistance and height difference against 2.4 m.
            var playerPosition = player.PlayerVisionTarget != null ? player.PlayerVisionTarget.VisionTransform.position : player.transform.position + Vector3.up * 1.1f;
            var enemyFlatPosition = new Vector2(enemyPosition.x, enemyPosition.z);
            var playerFlatPosition = new Vector2(playerPosition.x, playerPosition.z);
            var verticalDistance = Mathf.Abs(enemyPosition.y - playerPosition.y);
            return Vector2.Distance(enemyFlatPosition, playerFlatPosition) <= KillDistance && verticalDistance <= 2.4f;
        }

        private void SyncNetworkState()
        {
            _networkRotation = transform.rotation;
            _remoteStateTimer = _stateTimer;
            // Each host tick copies rotation, timer and target view id into the values the stream
            // sends, and updates the shared enemy target.
            _networkTargetViewId = _targetPlayer != null ? _targetPlayer.photonView.ViewID : -1;
            RepoEnemyAccess.SetTargetPlayer(_enemy, _targetPlayer, _networkTargetViewId);
        }

        private void UpdateRemoteTarget()
        {
            // Resolves the received view id back to a player each frame, leaving no target when
            // the id is -1 or the player is gone.
            if (_networkTargetViewId == -1)
            {
                _targetPlayer = null;
                return;
            }

            foreach (var player in SemiFunc.PlayerGetList())
            {
                if (player != null && player.photonView.ViewID == _networkTargetViewId)
                {
                    _targetPlayer = player;
                    return;
                }
            }

            _targetPlayer = null;
        }

        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            // Data is written or read only when the SemiFunc.MasterOnlyRPC check on the message
            // info passes.
            if (!SemiFunc.MasterOnlyRPC(info))
            {
                return;
            }

            // Write and read order must match exactly: state, timer, target id, rotation,
            // stare-down flag.
            if (stream.IsWriting)
            {
                stream.SendNext((int)_state);
                stream.SendNext(_stateTimer);
                stream.SendNext(_networkTargetViewId);
                stream.SendNext(transform.rotation);
                stream.SendNext(_evadeModeStareDown);
            }
            else
            {
                // The received timer goes into _remoteStateTimer, leaving _stateTimer as it was on
                // remote clients.
                _state = (BrackenState)(int)stream.ReceiveNext();
                _remoteStateTimer = (float)stream.ReceiveNext();
                _networkTargetViewId = (int)stream.ReceiveNext();
                _networkRotation = (Quaternion)stream.ReceiveNext();
                _evadeModeStareDown = (bool)stream.ReceiveNext();
            }
        }
    }
}
