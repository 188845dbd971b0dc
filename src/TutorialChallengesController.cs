using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Five;

namespace Water
{
    /// <summary>
    /// The challenges tutorial; its skip button closes it and raises onSkip.
    /// </summary>
    public class TutorialChallengesController : SceneSingleton<TutorialChallengesController>
    {
        public UnityEvent onSkip = new UnityEvent();

        public void Skip()
        {
            SceneManager.UnloadSceneAsync(gameObject.scene.name);
            onSkip.Invoke();
        }
    }
}
