using UnityEngine;

namespace Water.Items
{
    /// <summary>
    /// The level's own settings: the ink a drawing may use and the hint path.
    /// </summary>
    public class Metadata : Item
    {
        public Data data;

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
            public float ink;
            public Vector2[] hint;
        }
    }
}
