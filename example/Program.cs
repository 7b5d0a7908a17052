using System;
using RenraVo.Example;
using UnityEngine;

// The start: R.E.P.O.'s part in short. BepInEx loads the plugin, the level is generated with one player,
// RenraVo is spawned at a level point, and 40 s run at 30 frames a second. The player looks away, then
// looks at the enemy for a while, then turns its back and stays close.
StandInLevel.LoadPlugin();
var level = StandInLevel.Generate();
var player = level.AddPlayer(new Vector3(-10f, 0f, 0f), 1001);
UnityEngine.Random.InitState(args.Length > 0 ? int.Parse(args[0]) : 7);
var enemy = StandInLevel.SpawnRenraVo(new Vector3(15f, 0f, 15f)).GetComponent<EnemyParent>().Enemy;
var lastState = EnemyState.None;
for (var frame = 0; frame < 40 * 30; frame++)
{
    StandInLevel.Steer(player, enemy, lookAt: Time.time >= 4f && Time.time < 8f, closeIn: Time.time >= 8f);
    EngineLoop.Step(1f / 30f);
    if (enemy.CurrentState != lastState)
    {
        lastState = enemy.CurrentState;
        Console.WriteLine($"{Time.time,6:F2}s  {lastState,-12} enemy at {enemy.transform.position}, player at {player.transform.position}{(player.deadSet ? " (dead)" : "")}");
    }
}

Console.WriteLine(player.deadSet
    ? $"The player was killed; the head was left at {player.playerDeathHead.transform.position}."
    : "The player is alive.");
