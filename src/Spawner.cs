using System;
using System.Collections.Generic;
using UnityEngine;
using Five;

namespace Water
{
    /// <summary>
    /// Pools the objects a level spawns by name (the water drop, the ice piece): UnSpawn keeps them for the next Spawn.
    /// </summary>
    public class Spawner : SceneSingleton<Spawner>
    {
        readonly List<GameObject> pool = new List<GameObject>();

        public GameObject[] prefabs;

        public GameObject Spawn(string name)
        {
            GameObject spawned = pool.Find(o => o != null && o.name == name && !o.activeSelf);
            if (spawned == null)
            {
                spawned = Instantiate(Array.Find(prefabs, p => p.name == name));
                spawned.name = name;
                spawned.transform.SetParent(transform);
                pool.Add(spawned);
            }
            spawned.SetActive(true);
            return spawned;
        }

        public void UnSpawn(GameObject obj)
        {
            obj.SetActive(false);
            obj.transform.SetParent(transform);
        }
    }
}
