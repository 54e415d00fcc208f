// Stand-in for the game's level classes (Assembly-CSharp): scene loading, enemies, checkpoints, doors, arenas, level decor.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

// Level loading by scene name; PendingScene is the name being loaded until Unity reports it loaded.
public static class SceneHelper
{
    static SceneHelper()
    {
        SceneManager.sceneLoaded += (scene, mode) =>
        {
            if (scene.name == PendingScene) PendingScene = null;
        };
    }

    public static string CurrentScene => SceneManager.GetActiveScene().name;

    public static string PendingScene { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadScene(string sceneName, bool noBlocker = false)
    {
        PendingScene = sceneName;
        SceneManager.LoadScene(sceneName);
    }
}

public enum EnemyType { Filth, Stray, Schism, Soldier, Drone, Cerberus }

public class EnemyIdentifier : MonoBehaviour
{
    public EnemyType enemyType;
    public bool dead, isBoss;

    // An enabled enemy joins the tracker's list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        var tracker = MonoSingleton<EnemyTracker>.Instance;
        if (tracker != null && !tracker.enemies.Contains(this)) tracker.enemies.Add(this);
    }

    /// <summary>
    /// This only marks the enemy dead and leaves its object and behaviours running, while the
    /// game's InstaKill kills the enemy.
    /// </summary>
    public void InstaKill() => dead = true;
}

public class EnemyTracker : MonoSingleton<EnemyTracker>
{
    internal readonly List<EnemyIdentifier> enemies = new List<EnemyIdentifier>();

    protected override void Awake()
    {
        base.Awake();
        foreach (var enemy in FindObjectsOfType<EnemyIdentifier>())
            if (!enemies.Contains(enemy)) enemies.Add(enemy);
    }

    public List<EnemyIdentifier> GetCurrentEnemies()
        => enemies.FindAll(enemy => enemy != null && !enemy.dead && enemy.isActiveAndEnabled);
}

public class BossHealthBar : MonoBehaviour { }

public class CheckPoint : MonoBehaviour
{
    public GameObject toActivate;
    public List<GameObject> newRooms = new List<GameObject>();
    public Door[] doorsToUnlock;
    public UnityEvent onRestart;
    private bool activated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateCheckPoint() => activated = true;
}

public class Door : MonoBehaviour
{
    public bool locked, startOpen;
    public GameObject[] activatedRooms;

    public void Unlock() => locked = false;

    /// <summary>
    /// skipSound and isFinal are ignored here, and turning on activatedRooms is the only effect. No
    /// opening animation or sound plays, as it does for the game's doors.
    /// </summary>
    public void Open(bool skipSound, bool isFinal)
    {
        if (locked || activatedRooms == null) return;
        foreach (var room in activatedRooms)
            if (room != null) room.SetActive(true);
    }
}

public class FinalDoor : MonoBehaviour
{
    public bool aboutToOpen;

    public void Open() => aboutToOpen = true;
}

public class FirstRoomPrefab : MonoBehaviour
{
    public Door mainDoor;
}

public class ActivateArena : MonoBehaviour
{
    public bool activated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate() => activated = true;
}

namespace Randomness
{
    // Switches on a random pick of its entries when the level starts.
    public class RandomSetActive : MonoBehaviour
    {
        public class Entry
        {
            public GameObject targetObject;
        }

        public Entry[] entries;
        public bool resetStatesOnRandomize = true;

        private void Start() => RandomizeWithCount(1);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RandomizeWithCount(int count)
        {
            if (entries == null || entries.Length == 0) return;
            if (resetStatesOnRandomize)
                foreach (var entry in entries)
                    if (entry?.targetObject != null) entry.targetObject.SetActive(false);
            for (var i = 0; i < count; i++)
            {
                var pick = entries[UnityEngine.Random.Range(0, entries.Length)];
                if (pick?.targetObject != null) pick.targetObject.SetActive(true);
            }
        }
    }

    // Places a random pick of its prefabs where it stands when the level starts.
    public class RandomInstantiate : MonoBehaviour
    {
        public GameObject[] prefabs;

        private void Start() => RandomizeWithCount(1);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RandomizeWithCount(int count)
        {
            if (prefabs == null || prefabs.Length == 0) return;
            for (var i = 0; i < count; i++)
            {
                var pick = prefabs[UnityEngine.Random.Range(0, prefabs.Length)];
                if (pick != null) Instantiate(pick, transform.position, transform.rotation);
            }
        }
    }
}

[Serializable]
public class UltrakillEvent
{
    public GameObject[] toActivateObjects, toDisActivateObjects;
}

public class StaticSceneOptimizer : MonoBehaviour
{
    public List<MeshRenderer> staticMRends = new List<MeshRenderer>();
    public List<Light> globalLights = new List<Light>();

    private void Start() => SetupMeshes();

    // Readies the static renderers; destroyed ones are dropped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupMeshes() => staticMRends.RemoveAll(renderer => renderer == null);
}

public class PhysicsSceneStateEnforcer : MonoBehaviour
{
    private GameObject matchingObject;
}

public class ShopZone : MonoBehaviour { }

public class Breakable : MonoBehaviour { }

public class Glass : MonoBehaviour { }

public class ObjectBoundsToShader : MonoBehaviour { }

public class SpaceSkybox : MonoBehaviour { }

public class LimboSkybox : MonoBehaviour
{
    public Transform fakeCamStart, playerStart;
    public bool useFogOverrides, overrideFogDistance, overrideFogColor;
    public float fogStart, fogEnd;
    public Color fogColor;
}

public class ScrollingTexture : MonoBehaviour
{
    public float scrollSpeedX, scrollSpeedY;
}

// A lamp that switches its light off and on at random intervals.
public class Flicker : MonoBehaviour
{
    public float delay = 0.1f, timeRandomizer;
    public bool quickFlicker;
    private Light lamp;
    private float intensity;

    private void Awake()
    {
        lamp = GetComponent<Light>();
        if (lamp != null) intensity = lamp.intensity;
    }

    private void Start() => Invoke(nameof(Flickering), delay);

    private void Flickering()
    {
        if (lamp != null && lamp.intensity == 0f) On();
        else Off();
        Invoke(nameof(Flickering), Mathf.Max(0.01f, delay + UnityEngine.Random.Range(-timeRandomizer, timeRandomizer)));
    }

    public void On()
    {
        if (lamp != null) lamp.intensity = intensity;
    }

    public void Off()
    {
        if (lamp != null) lamp.intensity = 0f;
    }
}

public class CausticVolume : MonoBehaviour
{
    public Color color = Color.white;
    public float intensity = 1f, nearRadius = 1f, farRadius = 5f;

    private void OnEnable()
    {
        var manager = MonoSingleton<CausticVolumeManager>.Instance;
        if (manager != null && !manager.causticVolumes.Contains(this)) manager.causticVolumes.Add(this);
    }
}

public class CausticVolumeManager : MonoSingleton<CausticVolumeManager>
{
    public List<CausticVolume> causticVolumes = new List<CausticVolume>();
}

public enum LMD { Environment }

public static class LayerMaskDefaults
{
    /// <summary>
    /// The mask argument is ignored here, so every value gives the Environment and Outdoors layers,
    /// while the game picks the mask by its argument.
    /// </summary>
    public static int Get(LMD mask) => LayerMask.GetMask("Environment", "Outdoors");
}

namespace GBT
{
    // The game's GBT namespace: imported by the plug-in, nothing in it is used.
    public static class GbtNamespace { }
}
