/*
 * Switches the one additive level scene and reports a single progress value through the loading
 * screen and DialogSystem. LoadLevel unloads the scene named in currentLoadedScene, loads the new
 * scene additively and polls it each frame. If waitForSubScenes is set, it then hands off to
 * WaitForSubScenesLoaded, which uses FindSubScenesForScene to pick the new scene's SubScene
 * components and polls their streaming state in the default World. Scene loading fills progress
 * from 0 to 0.5 and SubScene streaming fills it from 0.5 to 1. Afterwards it sets GameManager's
 * main-menu mode, fires SceneLoaded and hides the loading UI.
 */
using System;
using System.Threading.Tasks;
using Unity.Entities;
using Unity.Scenes;
using UnityEngine;
using UnityEngine.SceneManagement;

    /// <summary>
    /// Verwaltet das Laden und Entladen von Levelszenen.
    /// Wichtig: Die GameManager-Szene bleibt dauerhaft bestehen.
    /// Wichtig für DOTS: Das globale Laden einer Szene ist nicht automatisch
    /// gleichbedeutend damit, dass alle enthaltenen SubScenes schon gestreamt sind.
    /// Deshalb wartet der LevelManager optional zusätzlich auf SceneSystem.
    /// </summary>
    public class LevelManager : MonoBehaviour
    {
    /// <summary>
    /// Set by the first Awake to run; later instances leave it unchanged.
    /// </summary>
    public static LevelManager instance;
        // =========================
        // Inspector
        // =========================
        [Tooltip("Name der aktuell geladenen Levelszenen (nicht GameManager!)")]
        [SerializeField] private string currentLoadedScene;
        /// <summary>
        /// Activated at the start of LoadLevel and deactivated only at its very end, so it covers
        /// both the scene load and the SubScene wait.
        /// </summary>
        [SerializeField] private GameObject loadingScreen;
        [Header("DOTS / SubScene Loading")]
        [Tooltip("Wenn aktiv, wartet der LevelManager, bis alle DOTS-SubScenes vollständig gestreamt sind.")]
        [SerializeField] private bool waitForSubScenes = true;
        /// <summary>
        /// Written by LoadLevel and WaitForSubScenesLoaded as one combined value: scene load maps
        /// to 0–0.5 and SubScene streaming to 0.5–1.
        /// </summary>
        [Tooltip("Nur Debug/Anzeige: 0 = nichts geladen, 1 = SubScenes komplett geladen.")]
        [SerializeField, Range(0f, 1f)] private float subSceneLoadProgress;
        public float SubSceneLoadProgress { get { return subSceneLoadProgress; } }
        
        private void Awake()
        {
            if (instance == null)
                instance = this;
            else
            {
                Debug.LogError("LevelManager darf nur einmal existieren.");
                // Destroy(this) removes only this component, so the duplicate's GameObject and its
                // other components stay in the scene.
                Destroy(this);
            }
        }

        /// <summary>
        /// Because it is async void, callers cannot await it; onCompleted is the only signal that
        /// everything, including the SubScene wait, has finished.
        /// </summary>
        public async void LoadLevel(string sceneName, Action onCompleted = null)
        {
            var dialog = DialogSystem.instance;

            loadingScreen.SetActive(true);
            subSceneLoadProgress = 0f;

            // The previous level is unloaded only if a name is recorded and that scene is actually
            // loaded; otherwise the new scene loads on top without an unload.
            if (!string.IsNullOrEmpty(currentLoadedScene) && SceneManager.GetSceneByName(currentLoadedScene).isLoaded)
                await SceneManager.UnloadSceneAsync(currentLoadedScene);

            // Additive mode keeps every already-loaded scene open and adds this one beside them.
            AsyncOperation op = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);

            dialog.ShowProgressDialogAsync(
                "Loading current Level",
                "Level loaded!",
                "Something went wrong",
                ""
            );

            while (!op.isDone)
            {
                // The scene load covers only the first half of the bar; for example op.progress
                // 0.9 gives 0.45.
                subSceneLoadProgress = Mathf.Clamp01(op.progress * 0.5f);
                dialog.UpdateProgress01(subSceneLoadProgress);

                // Gives control back so the loop resumes on a later frame instead of blocking the
                // main thread while Unity loads.
                await Task.Yield();
            }

            // Recorded before the SubScene wait, so an UnloadCurrentLevel call during that wait
            // targets the new scene.
            currentLoadedScene = sceneName;

            if (waitForSubScenes)
            {
                await WaitForSubScenesLoaded(sceneName);
            }
            else
            {
                subSceneLoadProgress = 1f;
            }

            // The exact scene name "MainMenu" selects the main-menu path; every other name turns
            // main-menu mode off.
            if (sceneName != "MainMenu")
                GameManager.instance.SetMainMenu(false);
            else
                OnMainMenu();

            // SceneLoaded fires while the progress dialog and loading screen are still visible;
            // onCompleted runs last, after both are hidden.
            GameManager.instance.SceneLoaded.Invoke();
            dialog.HideProgressDialog(true);
            loadingScreen.SetActive(false);
            onCompleted?.Invoke();
        }

        private void OnMainMenu()
        {
            GameManager.instance.SetMainMenu(true);
            UIManager.instance.Reset();
            UIManager.instance.OpenMainMenu();
            TimeManager.instance.timeOfDay = 6f;
            TimeManager.instance.currentDay = 28;
        }

        // =========================
        // Unload
        // =========================
        public async void UnloadCurrentLevel()
        {
            if (!string.IsNullOrEmpty(currentLoadedScene))
            {
                // GetSceneByName finds only scenes that are currently loaded, and the isLoaded
                // check skips the unload when this one is not.
                Scene scene = SceneManager.GetSceneByName(currentLoadedScene);

                if (scene.isLoaded)
                {
                    await SceneManager.UnloadSceneAsync(scene);
                }
            }

            // Cleared even when nothing was unloaded, so the next LoadLevel skips its own unload
            // step.
            currentLoadedScene = null;
            subSceneLoadProgress = 0f;
        }

        // =========================
        // DOTS SubScene Sync
        // =========================
        private async Task WaitForSubScenesLoaded(string sceneName)
        {
            World world = World.DefaultGameObjectInjectionWorld;

            // With no default World there is nothing to poll, so the SubScene phase counts as
            // complete.
            if (world == null)
            {
                subSceneLoadProgress = 1f;
                return;
            }

            WorldUnmanaged worldUnmanaged = world.Unmanaged;

            SubScene[] targetSubScenes = null;

            // Die DOTS-Ladung startet teilweise erst nach dem normalen Unity-Scene-Load.
            // Deshalb warten wir einige Frames, bis Unity/Entities die SubScenes kennt.
            for (int i = 0; i < 60; i++)
            {
                // Polled once per yielded frame for at most 60 attempts; the loop stops at the
                // first attempt that finds any SubScene.
                targetSubScenes = FindSubScenesForScene(sceneName);

                if (targetSubScenes.Length > 0)
                    break;

                await Task.Yield();
            }

            // A scene with no active SubScene components ends the wait immediately at full
            // progress.
            if (targetSubScenes == null || targetSubScenes.Length == 0)
            {
                subSceneLoadProgress = 1f;
                return;
            }

            bool allLoaded = false;

            while (!allLoaded)
            {
                int loadedCount = 0;

                for (int i = 0; i < targetSubScenes.Length; i++)
                {
                    SubScene sub = targetSubScenes[i];
                    // A null entry adds nothing to loadedCount, and the loop below only ends when
                    // loadedCount equals the array length.
                    if (sub == null)
                        continue;

                    Unity.Entities.Hash128 guid = sub.SceneGUID;
                    // A SubScene with an invalid GUID is counted as loaded at once, so it does not
                    // hold up the wait.
                    if (!guid.IsValid)
                    {
                        loadedCount++;
                        continue;
                    }

                    Entity sceneEntity = SceneSystem.GetSceneEntity(worldUnmanaged, guid);

                    // If the scene entity does not exist yet, this SubScene is not counted, so the
                    // outer loop keeps polling.
                    if (sceneEntity == Entity.Null)
                        continue;

                    SceneSystem.SceneStreamingState state =
                        SceneSystem.GetSceneStreamingState(worldUnmanaged, sceneEntity);

                    // Loading with section errors still counts as loaded, so partly failed
                    // sections do not stall the wait.
                    if (state == SceneSystem.SceneStreamingState.LoadedSuccessfully ||
                        state == SceneSystem.SceneStreamingState.LoadedWithSectionErrors)
                    {
                        loadedCount++;
                    }
                }

                float dotSceneProgress = targetSubScenes.Length > 0
                    ? (float)loadedCount / targetSubScenes.Length
                    : 1f;

                // Maps SubScene progress onto the second half of the bar; for example, 2 of 3
                // loaded gives 0.5 + 0.667 × 0.5 ≈ 0.83.
                subSceneLoadProgress = 0.5f + dotSceneProgress * 0.5f;
                DialogSystem.instance.UpdateProgress01(subSceneLoadProgress);

                allLoaded = loadedCount == targetSubScenes.Length;
                if (!allLoaded)
                    await Task.Yield();
            }

            subSceneLoadProgress = 1f;
        }

        private SubScene[] FindSubScenesForScene(string sceneName)
        {
            // Only active SubScene components are found, across every loaded scene, in no
            // particular order.
            SubScene[] all = FindObjectsByType<SubScene>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

            if (all == null || all.Length == 0)
                return Array.Empty<SubScene>();

            // Für den aktuellen Prototyp reicht meistens eine MainScene + wenige SubScenes.
            // Dieser Filter verhindert, dass teilweise noch geladene SubScenes aus der alten Szene
            // die Wartezeit für die neue Szene blockieren.
            System.Collections.Generic.List<SubScene> result = new System.Collections.Generic.List<SubScene>();

            for (int i = 0; i < all.Length; i++)
            {
                SubScene ss = all[i];
                if (ss == null)
                    continue;

                // A SubScene is kept only if the scene name of its GameObject matches the
                // requested scene name.
                if (ss.gameObject.scene.name == sceneName)
                    result.Add(ss);
            }

            return result.ToArray();
        }
    }
