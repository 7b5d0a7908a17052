using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Audio;

namespace RenraVo.Example;

// The host's part, as R.E.P.O. and BepInEx do it: load the plugin, generate a level, add players, spawn the enemy.
public sealed class StandInLevel
{
    public LevelGenerator Generator { get; private init; } = null!;
    public GameDirector Director { get; private init; } = null!;

    // BepInEx finds the plugin's BepInPlugin class in its assembly and adds it to its manager object.
    public static BaseUnityPlugin LoadPlugin()
    {
        var pluginType = Assembly.Load("RenraVo").GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
        return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);
    }

    // Level points every 5 m over 40 x 40 m: the truck at x = -20, the start room up to x = -10, two halls beyond.
    public static StandInLevel Generate(bool generated = true)
    {
        var levelObject = new GameObject("Level");
        var level = new StandInLevel { Generator = levelObject.AddComponent<LevelGenerator>(), Director = levelObject.AddComponent<GameDirector>() };
        levelObject.AddComponent<AudioManager>().SoundMasterGroup = new AudioMixerGroup { name = "SoundMaster" };
        var rooms = new[] { "Truck", "StartRoom", "HallA", "HallB" }.Select(name => new GameObject(name).AddComponent<RoomVolume>()).ToArray();
        rooms[0].Truck = true;
        for (var x = -20; x <= 20; x += 5)
        {
            for (var z = -20; z <= 20; z += 5)
            {
                var room = rooms[x <= -20 ? 0 : x <= -10 ? 1 : x <= 5 ? 2 : 3];
                var point = new GameObject($"LevelPoint {x},{z}").AddComponent<LevelPoint>();
                point.transform.SetParent(room.transform, false);
                point.transform.position = new Vector3(x, 0f, z);
                point.Room = room;
                point.Truck = room.Truck;
                point.inStartRoom = room == rooms[1];
                level.Generator.LevelPathPoints.Add(point);
            }
        }

        level.Generator.Generated = generated;
        level.Director.currentState = generated ? GameDirector.gameState.Main : GameDirector.gameState.Load;
        return level;
    }

    public PlayerAvatar AddPlayer(Vector3 position, int viewId)
    {
        var player = new GameObject($"Player {viewId}").AddComponent<PlayerAvatar>();
        player.transform.position = position;
        player.playerHealth = player.gameObject.AddComponent<PlayerHealth>();
        player.photonView = player.gameObject.AddComponent<PhotonView>();
        player.photonView.ViewID = viewId;
        player.PlayerVisionTarget = new GameObject("Vision").AddComponent<PlayerVisionTarget>();
        player.PlayerVisionTarget.transform.SetParent(player.transform, false);
        player.PlayerVisionTarget.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        player.PlayerVisionTarget.VisionTransform = player.PlayerVisionTarget.transform;
        player.playerDeathHead = new GameObject($"Death Head {viewId}").AddComponent<PlayerDeathHead>();
        Director.PlayerList.Add(player);
        return player;
    }

    // A player's part for one frame: it faces the enemy or turns its back on it, and may close in to 2 m.
    public static void Steer(PlayerAvatar player, Enemy enemy, bool lookAt, bool closeIn)
    {
        var toEnemy = enemy.transform.position - player.transform.position;
        toEnemy.y = 0f;
        player.transform.rotation = Quaternion.LookRotation(lookAt ? toEnemy : toEnemy * -1f, Vector3.up);
        if (closeIn && !player.deadSet && toEnemy.magnitude > 2f)
        {
            player.transform.position += toEnemy.normalized * Mathf.Min(toEnemy.magnitude - 2f, 5f / 30f);
        }
    }

    // The enemy director copies the registered prefab at a level point and spawns it.
    public static GameObject RegisteredPrefab => Enemies.RegisteredEnemies.Single(e => e.name == "Enemy - RenraVo").spawnObjects[0].Prefab;

    public static GameObject SpawnRenraVo(Vector3 position)
    {
        var copy = Object.Instantiate(RegisteredPrefab, position, Quaternion.identity);
        copy.GetComponent<EnemyParent>().Spawn();
        return copy;
    }
}
