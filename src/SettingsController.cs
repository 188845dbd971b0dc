using UnityEngine;
using UnityEngine.SceneManagement;
using Hcg;

namespace Water
{
    /// <summary>
    /// The Settings screen: the sound toggle shows the framework's setting and mutes or unmutes the sounds. The back
    /// button and Escape close it.
    /// </summary>
    public class SettingsController : MonoBehaviour
    {
        public ToggleSetting toggleSound;

        void Start()
        {
            PanelFade.Hide();
            toggleSound.SetState(!HcgController.Instance.IsSFXMuted, false);
            toggleSound.onToggleChanged.AddListener(OnSoundToggled);
        }

        void OnSoundToggled(bool isOn)
        {
            HcgController.Instance.SetSFXMuted(!isOn);
        }

        void Update()
        {
            if (Input.GetKeyUp(KeyCode.Escape))
            {
                Back();
            }
        }

        public void Back()
        {
            PanelFade.Show(() =>
            {
                PanelFade.Hide();
                SceneManager.UnloadSceneAsync("Settings");
            });
        }
    }
}
