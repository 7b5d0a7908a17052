/*
 * Checks the multiplayer path between two copies of the enemy: a master copy, and a client copy
 * spawned while IsMasterClient is false. They exchange state through the child PhotonView's
 * Serialize and Deserialize. Data sent from the master must give the client the master's brain
 * state, timer, target view id and rotation. After that the client turns, looks and plays audio
 * without planning a path of its own. The same data from a non-master sender must be ignored.
 */
using Photon.Pun;
using Photon.Realtime;
using RenraVo.Example;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace RenraVo.Tests;

public sealed class SyncTests : SceneTest
{
    /// <summary>
    /// This message info has a sender built with true, and both tests use it as the master.
    /// </summary>
    private static readonly PhotonMessageInfo FromMaster = new(new Player(true));

    public SyncTests(PluginFixture fixture) : base(fixture) { }

    [Fact]
    public void Sync_ThroughTheChildPhotonView_BringsTheMastersAngerToAClientsCopy()
    {
        var (player, master, client) = SpawnMasterAndClient();
        Assert.True(RunUntil(() => master.CurrentState == EnemyState.ChasePrepare, 60f, () => StandInLevel.Steer(player, master, false, true)));
        var toPlayer = (player.transform.position - master.transform.position).normalized;
        // The client copy is placed 3 units short of the player along the master's approach and
        // 1.7 units to the side. Its own direction to the player therefore differs from the
        // master's.
        client.transform.position = player.transform.position - toPlayer * 3f + new Vector3(toPlayer.z, 0f, -toPlayer.x) * 1.7f;
        var masterBrain = master.GetComponent<BrackenFlowermanBrain>();
        var clientBrain = client.GetComponent<BrackenFlowermanBrain>();

        client.PhotonView.Deserialize(master.PhotonView.Serialize(FromMaster), FromMaster);

        Assert.Equal(BrackenState.Anger, Private<BrackenState>(clientBrain, "_state"));
        // The master's _stateTimer arrives in the client's _remoteStateTimer, and the target is
        // the player's view id, 1001.
        Assert.Equal(Private<float>(masterBrain, "_stateTimer"), Private<float>(clientBrain, "_remoteStateTimer"));
        Assert.Equal(1001, Private<int>(clientBrain, "_networkTargetViewId"));
        Assert.Equal(master.transform.rotation, Private<Quaternion>(clientBrain, "_networkRotation"));
        Assert.False(Private<bool>(clientBrain, "_evadeModeStareDown"));

        var masterForward = master.transform.forward;
        EngineLoop.Run(0.5f);
        // Within half a second the client's body must copy the master's facing, while its head
        // turns toward the player from where the client stands.
        Assert.True(Vector3.Dot(client.transform.forward, masterForward) > 0.999f);
        var head = client.KillLookAtTransform;
        var headToPlayer = player.transform.position - head.position;
        Assert.True(Vector3.Dot(Flat(head.forward), Flat(headToPlayer)) > 0.98f);
        Assert.True(client.transform.Find("BrackenAngerLoop").GetComponent<AudioSource>().isPlaying);
        // The client follows the network data and must not plan a path of its own.
        Assert.False(client.GetComponent<NavMeshAgent>().hasPath);
    }

    [Fact]
    public void Sync_FromASenderThatIsNotTheMaster_ChangesNothing()
    {
        var (player, master, client) = SpawnMasterAndClient();
        Assert.True(RunUntil(() => master.CurrentState == EnemyState.Sneak, 2f, () => StandInLevel.Steer(player, master, false, false)));
        EngineLoop.Step(Frame);

        // This is the same payload with a sender built with false. The client keeps its target id
        // of -1 and stays in SpawnIntro.
        client.PhotonView.Deserialize(master.PhotonView.Serialize(FromMaster), new PhotonMessageInfo(new Player(false)));

        var clientBrain = client.GetComponent<BrackenFlowermanBrain>();
        Assert.Equal(-1, Private<int>(clientBrain, "_networkTargetViewId"));
        Assert.Equal(BrackenState.SpawnIntro, Private<BrackenState>(clientBrain, "_state"));
    }

    /// <summary>
    /// Dropping the height lets the head and player directions be compared only in the horizontal
    /// plane.
    /// </summary>
    private static Vector3 Flat(Vector3 direction) => new Vector3(direction.x, 0f, direction.z).normalized;

    // In multiplayer: the master's copy, and the same enemy as a client has it.
    private static (PlayerAvatar Player, Enemy Master, Enemy Client) SpawnMasterAndClient()
    {
        // The fixture's comment calls this multiplayer. The client copy is spawned with
        // IsMasterClient false so it takes the client role, then the flag is set back. Dispose
        // resets both values after each test.
        GameManager.gameMode = 1;
        var player = StandInLevel.Generate().AddPlayer(new Vector3(-10f, 0f, 0f), 1001);
        var master = EnemyOf(StandInLevel.SpawnRenraVo(new Vector3(15f, 0f, 15f)));
        PhotonNetwork.IsMasterClient = false;
        var client = EnemyOf(StandInLevel.SpawnRenraVo(new Vector3(-15f, 0f, -15f)));
        PhotonNetwork.IsMasterClient = true;
        return (player, master, client);
    }
}
