// Replacement for REPOLib (REPOLib.dll), the modding library: small and working. RegisterEnemy reads an
// EnemyContent, gives its setup a PrefabRef for each spawn object, and keeps the setup in the list of
// registered enemies from which the host's spawner takes it.
using System.Collections.Generic;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        private EnemySetup _setup;
        private List<GameObject> _spawnObjects = new();

        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        private static readonly List<EnemySetup> Registered = new();

        public static IReadOnlyList<EnemySetup> RegisteredEnemies => Registered;

        public static void RegisterEnemy(EnemyContent enemyContent)
        {
            var setup = enemyContent.Setup;
            setup.spawnObjects ??= new List<PrefabRef>();
            foreach (var spawnObject in enemyContent.SpawnObjects)
            {
                setup.spawnObjects.Add(new PrefabRef { Prefab = spawnObject });
            }

            Registered.Add(setup);
        }
    }
}
