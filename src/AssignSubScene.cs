/*
 * Loads the SubScene assigned in the inspector into the default ECS world asynchronously, as a
 * fresh instance on every LoadSubScene call.
 */
using Unity.Entities;
using Unity.Scenes;
using UnityEngine;

[RequireComponent(typeof(SubScene))]
public class AssignSubScene : MonoBehaviour
{
    public SubScene subSceneToLoad;

    public void LoadSubScene()
    {
        var loadParams = new SceneSystem.LoadParameters
        {
            Flags = SceneLoadFlags.NewInstance
        };

        SceneSystem.LoadSceneAsync(
            World.DefaultGameObjectInjectionWorld.Unmanaged,
            subSceneToLoad.SceneGUID,
            loadParams
        );
    }
}
