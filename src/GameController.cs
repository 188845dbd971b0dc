/*
 * Runs one level in the Game scene. SetGameInfo stores the game class and level in static fields
 * before the scene loads. Start reads timing limits from remote config, builds the flow and view
 * for that class, subscribes to completion and failure, and loads the level text. Update retries
 * when simulation time runs out, resumes a retry deferred during a fade, and maps Escape to Home.
 * Retry and Home fade out and unload the scene; Retry then reloads it additively from the same
 * static info, carrying hint visibility across in showHintOnRetry.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using Five;
using Hcg;
using Water.Flows;
using Water.Flows.Views;

namespace Water
{
    public class GameController : SceneSingleton<GameController>
    {
        /// <summary>
        /// Static so the values survive the unload and reload that Retry performs.
        /// </summary>
        static string selectedGameClass;
        static long selectedLevel = 0;

        /// <summary>
        /// Set just before a retry reloads the scene, then read and cleared by the next Start.
        /// </summary>
        public static bool showHintOnRetry = false;

        bool isRetrying;
        bool retryHalted;
        bool isCompleted;
        bool isTimerDisabled;
        long currentLevel;

        float simulationMaxDuration;
        float simulationMinResetDuration;
        BaseFlowView view;

        public static void SetGameInfo(string gameClass, long level)
        {
            selectedGameClass = gameClass;
            selectedLevel = level;
        }

        public BaseFlowView View { get { return view; } }
        public string CurrentGameClass { get { return selectedGameClass; } }
        public long CurrentLevel { get { return currentLevel; } }
        public bool IsRetrying { get { return isRetrying; } }
        public bool IsCompleted { get { return isCompleted; } }
        /// <summary>
        /// Goes negative once the simulation passes its limit. Example: a maximum of 10 and a
        /// simulation time of 12 give -2, which makes Update retry.
        /// </summary>
        public float TimeRemaining { get { return simulationMaxDuration - LevelController.Instance.SimulationTime; } }
        public float SimulationMaxDuration { get { return simulationMaxDuration; } }
        public float SimulationMinResetDuration { get { return simulationMinResetDuration; } }

        void Start()
        {
            PanelFade.Hide();
            simulationMaxDuration = RemoteVars.Get<float>("game", "sim_max_duration");
            simulationMinResetDuration = RemoteVars.Get<float>("game", "sim_min_reset_duration");

            AppController.Instance.ApplyWaterColor();
            currentLevel = selectedLevel;
            LevelController.Instance.Initialize(AppController.Instance.LoadFlow(selectedGameClass));
            view = Instantiate(AppController.Instance.LoadView(selectedGameClass));
            view.Initialize();
            // Listeners are attached before the level is deserialized and readied, so any
            // completion or failure raised from then on reaches this controller.
            LevelController.Instance.onCompleted.AddListener(LevelController_onComplete);
            LevelController.Instance.onFailed.AddListener(LevelController_onFailed);
            LevelController.Instance.Deserialize(AppController.Instance.LoadLevel(selectedGameClass, currentLevel).text);
            LevelController.Instance.Ready();
            // After a retry, the hint that was visible before the reload is shown again, except in
            // the tutorial.
            if (!DrawController.Instance.IsTutorial && showHintOnRetry)
            {
                DrawController.Instance.Hint();
            }
            showHintOnRetry = false;

            HcgController.Instance.RefreshAllAds();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Resources.UnloadUnusedAssets();
            // The view was instantiated separately in Start, so it is destroyed here together with
            // the controller.
            if (view != null)
            {
                Destroy(view.gameObject);
            }
        }

        void Update()
        {
            // A retry deferred by Retry resumes once no fade is running and exactly two scenes are
            // loaded.
            if (retryHalted && !PanelFade.Instance.isFading && SceneManager.sceneCount == 2)
            {
                Retry();
            }

            // Running out of time counts as a failure only while simulating, not already retrying
            // or completed, and with the timer enabled.
            if (LevelController.Instance.IsSimulated && !isRetrying && !isCompleted && !isTimerDisabled && TimeRemaining <= 0)
            {
                if (selectedGameClass == "main")
                {
                    ((MainFlow)LevelController.Instance.Flow).LogFailureEvent();
                }

                Retry();
            }

            // Escape goes home only while input is enabled, at most two scenes are loaded and no
            // fade is running.
            if (HcgController.Instance.IsInputEnabled && Input.GetKeyUp(KeyCode.Escape) &&
                SceneManager.sceneCount <= 2 && !PanelFade.Instance.isFading)
            {
                view.Home();
            }
        }

        public void EnableTimer()
        {
            isTimerDisabled = false;
        }

        public void DisableTimer()
        {
            isTimerDisabled = true;
        }

        public void TryToResetSimulationTimer()
        {
            // Resets only while more than the minimum reset duration remains. Example: with a
            // minimum of 3, a remaining time of 8 resets the timer, but 2 does not.
            if (TimeRemaining > simulationMinResetDuration)
            {
                LevelController.Instance.ResetSimulationTimer();
            }
        }

        public void Home()
        {
            MainFlowView.ResetRetryCounter();
            HcgController.Instance.DisableInput();
            PanelFade.Show(() =>
            {
                HcgController.Instance.EnableInput();
                AppController.Instance.ClearSpawnedObjects();
                SceneManager.UnloadSceneAsync("Game");
                MainController.Instance.Start();
            });
        }

        public void Retry()
        {
            // The first call marks the retry. If a fade is running, the retry is deferred, and
            // Update calls Retry again later; that call skips this block because isRetrying is
            // already true.
            if (!isRetrying)
            {
                isRetrying = true;
                if (PanelFade.Instance.isFading)
                {
                    retryHalted = true;
                    return;
                }
            }
            AppController.Instance.ChooseLevel(selectedGameClass, currentLevel);
            HcgController.Instance.DisableInput();
            PanelFade.Show(() =>
            {
                HcgController.Instance.EnableInput();
                AppController.Instance.ClearSpawnedObjects();
                // Read before the scene is unloaded, while DrawController still holds the current
                // hint state.
                showHintOnRetry = DrawController.Instance.IsHintShown;
                SceneManager.UnloadSceneAsync("Game");
                SceneManager.LoadScene("Game", LoadSceneMode.Additive);
            });
        }

        void LevelController_onComplete()
        {
            // Ignored while a retry is pending, so a level that is being restarted cannot also
            // complete.
            if (isRetrying)
            {
                return;
            }
            if (DrawController.Instance != null)
            {
                // Drawings are finalized and drawing is disabled before the view shows completion.
                DrawController.Instance.UpdateDrawings(true);
                DrawController.Instance.SetDrawMode(DrawController.DrawMode.Disabled);
            }
            isCompleted = true;
            view.OnCompleted();
        }

        void LevelController_onFailed()
        {
            if (isRetrying)
            {
                return;
            }
            Retry();
        }
    }
}
