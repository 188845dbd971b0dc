/*
 * Level item holding one custom string. It is read from JSON, where empty input keeps the current
 * data, written back as JSON, and exposed through ICustomData.
 */
using UnityEngine;

namespace Water.Items
{
    public class Ball2 : Item, ICustomData
    {
        public Data data;

        public override void Deserialize(string data)
        {
            // A null or empty string leaves the existing data, such as inspector values,
            // untouched.
            if (!string.IsNullOrEmpty(data))
            {
                this.data = JsonUtility.FromJson<Data>(data);
            }
        }

        public override string Serialize()
        {
            return JsonUtility.ToJson(data);
        }

        public string GetCustomData()
        {
            return data.customData;
        }

        [System.Serializable]
        public struct Data
        {
            public string customData;
        }
    }
}
