using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltraRT.Bench;

/// <summary>
/// Walks the player along an approach route in game time, one physics step at a time, so every
/// trigger on the way fires at any game speed. FixedStep runs from the host's FixedUpdate.
/// </summary>
internal sealed class ApproachReplay
{
    public CameraPath route;
    public float speed = 1f;
    /// <summary>Route time reached.</summary>
    public float at;

    public void FixedStep()
    {
        at = Mathf.Min(at + Time.fixedDeltaTime * speed, route.Duration);
        GameControl.SetPoseNow(route.Sample(at));
    }
}

/// <summary>
/// Seeds the level's random rolls again the moment it has loaded, before its objects start, so
/// they come out the same on every load. Hooked to SceneManager.sceneLoaded for one load.
/// </summary>
internal sealed class SceneLoadWatch
{
    public Scenario sc;

    public void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode != LoadSceneMode.Single) return;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        PoseLoader.Seed = sc.Seed;
        PoseLoader.Pins = sc.RandomPicks;
        Random.InitState(sc.Seed);
    }
}
