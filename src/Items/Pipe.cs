/*
 * While LevelController reports a running simulation, Update counts the timer down and spawns a
 * "drop" from the Spawner at the pipe's position each time the timer runs out, until data.water
 * drops have been poured. Every drop goes into a static list shared by all pipes, so ClearWaters
 * can hand them all back to the Spawner in one call.
 */
using System.Collections.Generic;
using UnityEngine;
using Five;

namespace Water.Items
{
    /// <summary>
    /// Pours data.water drops, one every data.interval seconds, while the simulation runs.
    /// </summary>
    public class Pipe : Item
    {
        static List<GameObject> waters = new List<GameObject>();

        /// <summary>
        /// Starts at zero, so the first drop comes on the first simulated frame and the next ones
        /// every data.interval seconds.
        /// </summary>
        float timer;
        int poured;

        public Data data;

        public static void ClearWaters()
        {
            Spawner spawner = SceneSingleton<Spawner>.Instance;
            foreach (GameObject water in waters)
            {
                // Drops that are already destroyed or inactive are skipped, and the list is
                // emptied either way.
                if (spawner != null && water != null && water.activeSelf)
                {
                    spawner.UnSpawn(water);
                }
            }
            waters.Clear();
        }

        void Update()
        {
            if (!SceneSingleton<LevelController>.Instance.IsSimulated || poured >= data.water)
            {
                return;
            }

            timer -= Time.deltaTime;
            if (timer > 0)
            {
                return;
            }
            timer = data.interval;

            GameObject drop = SceneSingleton<Spawner>.Instance.Spawn("drop");
            drop.transform.position = transform.position;
            // Velocity is zeroed so each drop leaves the pipe from rest.
            drop.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
            waters.Add(drop);
            poured++;
        }

        public override void Deserialize(string data)
        {
            this.data = JsonUtility.FromJson<Data>(data);
        }

        public override string Serialize()
        {
            return JsonUtility.ToJson(data);
        }

        [System.Serializable]
        public struct Data
        {
            public int water;
            public float interval;
        }
    }
}
