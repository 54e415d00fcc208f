// Stand-in for the game's weapons, explosions, fire and lightning classes (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum BeamType { Revolver, Railgun, MaliciousFace, Enemy }

public class Revolver : MonoBehaviour
{
    public GameObject revolverBeam, gunBarrel, coin;

    // A beam from the camera, drawn from the barrel.
    private void Shoot(int shotType)
    {
        // shotType is ignored here, so every call makes the same beam, while the game's revolver
        // fires a different shot for its charged type.
        var cc = MonoSingleton<CameraController>.Instance;
        var from = cc != null ? cc.transform : transform;
        var beam = Instantiate(revolverBeam, from.position, from.rotation).GetComponent<RevolverBeam>();
        if (beam == null) return;
        beam.sourceWeapon = gameObject;
        beam.cc = cc;
        if (gunBarrel != null) beam.alternateStartPoint = gunBarrel.transform.position;
    }
}

public class RevolverBeam : MonoBehaviour
{
    public BeamType beamType;
    public bool strongAlt, fake;
    public GameObject sourceWeapon;
    public Vector3 alternateStartPoint;
    public CameraController cc;
}

public class Shotgun : MonoBehaviour
{
    public int variation;
    public GameObject bullet;

    private void Shoot()
    {
        // This makes a single bullet at the shotgun's own position, while the game's shotgun fires
        // a spread of pellets.
        if (bullet != null) Instantiate(bullet, transform.position, transform.rotation);
    }
}

public class Railcannon : MonoBehaviour
{
    public GameObject beam;
}

public class ContinuousBeam : MonoBehaviour
{
    public float originalWidth;
}

public class MuzzleFlash : MonoBehaviour { }

public class ExplosionChunk : MonoBehaviour { }

// Grows from nothing to maxSize over half a second, then is gone.
public class Explosion : MonoBehaviour
{
    public bool harmless;
    public float maxSize = 5f;
    private float age;

    private void Start() => transform.localScale = Vector3.zero;

    /// <summary>
    /// harmless is never read and nothing is damaged here, while the game's explosion hurts what it
    /// hits unless harmless is set.
    /// </summary>
    private void Update()
    {
        age += Time.deltaTime;
        if (age >= 0.5f)
        {
            Destroy(gameObject);
            return;
        }
        transform.localScale = Vector3.one * (maxSize * age / 0.5f);
    }
}

public class DefaultReferenceManager : MonoSingleton<DefaultReferenceManager>
{
    public GameObject explosion, superExplosion, projectile;
}

public class FireObjectPool : MonoSingleton<FireObjectPool>
{
    public GameObject fire, simpleFire;

    // A fire under the pool, copied from its prefab.
    public GameObject GetFire(bool isSimple)
    {
        var made = Instantiate(isSimple ? simpleFire : fire, transform.position, transform.rotation);
        made.transform.SetParent(transform, true);
        return made;
    }
}

public class Flammable : MonoBehaviour
{
    public bool enemyOnly, burning, specialFlammable;

    public void Burn(float heat, bool noInstaDamage)
    {
        if (burning) return;
        burning = true;
        var pool = MonoSingleton<FireObjectPool>.Instance;
        if (pool != null) pool.GetFire(false).transform.SetParent(transform, false);
    }
}

public static class AssetHelper
{
    // The game's addressable prefabs by address, as the host puts them in.
    public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

    public static GameObject LoadPrefab(string address) => Prefabs.TryGetValue(address, out var prefab) ? prefab : null;
}

public class AnimatedTexture : MonoBehaviour { }

public class LightningStrikeDecorative : MonoBehaviour
{
    public Light flash;
    public SpriteRenderer lightning;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FlashStart()
    {
        if (flash != null) flash.enabled = true;
        if (lightning != null) lightning.enabled = true;
    }
}

// The bolt's animation starts at FlashStart; its flash turns on after the build-up.
public class LightningStrikeDecorative_Animated : MonoBehaviour
{
    public Light flash;
    public AnimatedTexture lightningAnim;
    private float buildupTime = 0.5f;
    private float flashIntensity;

    private void Awake()
    {
        if (flash == null) return;
        flashIntensity = flash.intensity;
        flash.intensity = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FlashStart()
    {
        if (lightningAnim != null) lightningAnim.enabled = true;
        Invoke(nameof(Flash), buildupTime);
    }

    private void Flash()
    {
        if (flash != null) flash.intensity = flashIntensity;
    }
}

public class LightningStrikeExplosive : MonoBehaviour
{
    // The strike explodes where it lands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        var refs = MonoSingleton<DefaultReferenceManager>.Instance;
        if (refs != null && refs.explosion != null) Instantiate(refs.explosion, transform.position, Quaternion.identity);
    }
}
