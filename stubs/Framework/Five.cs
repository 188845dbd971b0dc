// Stand-in for the studio's own framework (Five): singletons, waits and small helpers, written from the game's calls.
using System.Linq;
using UnityEngine;

namespace Five
{
    /// <summary>One object for the whole run: Instance finds it, else creates it; a second copy destroys itself.</summary>
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = PlayerLoop.All<T>().FirstOrDefault();
                    if (instance == null) instance = new GameObject(typeof(T).Name).AddComponent<T>();
                }
                return instance;
            }
        }

        public static bool IsInstantiated => instance != null || PlayerLoop.All<T>().Any();

        protected virtual void Awake()
        {
            if (instance == null)
            {
                instance = this as T;
            }
            else if (instance != this)
            {
                Destroy(gameObject);
                return;
            }
            DontDestroyOnLoad(gameObject);
        }
    }

    /// <summary>The one object of a type in the loaded scenes, else null.</summary>
    public class SceneSingleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null) instance = PlayerLoop.All<T>().FirstOrDefault();
                return instance;
            }
        }

        protected virtual void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public static class Wait
    {
        public static WaitForSeconds For(float seconds) => new WaitForSeconds(seconds);
        public static WaitForEndOfFrame ForEndOfFrame { get; } = new WaitForEndOfFrame();
    }

    public static class VectorExtensions
    {
        public static Vector3 ToVector3(this Vector2 v) => new Vector3(v.x, v.y, 0);
    }

    public class AudioManager : Singleton<AudioManager>
    {
        public void Play(AudioClip clip) => Play(clip, 1f);

        public void Play(AudioClip clip, float pitch)
        {
            if (Hcg.HcgController.Instance.IsSFXMuted) return;
            Debug.Log("[Sound] " + (clip == null ? "(none)" : clip.name) + (pitch == 1f ? string.Empty : " pitch " + pitch.ToString("0.00")));
        }
    }
}
