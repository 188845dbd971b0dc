using UnityEngine;

namespace Water.Items
{
    /// <summary>
    /// A level piece created by LevelController from its prefab, with its own data as JSON.
    /// </summary>
    public class Item : MonoBehaviour
    {
        public virtual void Deserialize(string data)
        {
        }

        public virtual string Serialize()
        {
            return string.Empty;
        }

        public virtual void OnDataUpdatedInEditor()
        {
        }
    }

    public interface ICustomData
    {
        string GetCustomData();
    }
}
