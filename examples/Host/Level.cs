// The game's part: a small level built in code, and the game events that the plug-in hooks.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltraRT.Host
{
    internal static class Level
    {
        /// <summary>Fills the scene being loaded: player with the main camera, floor and walls, lights, an emissive panel, an enemy, water.</summary>
        public static void Build(string scene)
        {
            var managers = new GameObject("Managers");
            managers.AddComponent<GameStateManager>();
            managers.AddComponent<TimeController>();
            managers.AddComponent<EnemyTracker>();
            managers.AddComponent<CheatsManager>();
            managers.AddComponent<CheatsController>();
            if (scene == "Main Menu") return;
            var master = Shader.Find("ULTRAKILL/Master") ?? new Material((Shader)null).shader;
            var floor = Surface(master, "Floor", new Color(0.5f, 0.5f, 0.5f));
            floor.SetTexture("_MainTex", new Texture2D(8, 8) { name = "Floor Tiles" });
            Solid(Box("Floor", new Vector3(0, -0.5f, 0), new Vector3(20, 1, 20), floor));
            var wall = Surface(master, "Wall", new Color(0.7f, 0.6f, 0.5f));
            Solid(Box("Wall North", new Vector3(0, 3, 10), new Vector3(20, 6, 1), wall));
            Solid(Box("Wall West", new Vector3(-10, 3, 0), new Vector3(1, 6, 20), wall));
            Solid(Box("Wall East", new Vector3(10, 3, 0), new Vector3(1, 6, 20), wall));
            var glow = Surface(master, "Glow Panel", Color.white);
            glow.EnableKeyword("EMISSIVE");
            glow.SetColor("_EmissiveColor", new Color(1f, 0.5f, 0.2f));
            glow.SetFloat("_EmissiveIntensity", 4f);
            Solid(Box("Glow Panel", new Vector3(0, 3, 9.4f), new Vector3(4, 1, 0.2f), glow));

            Lamp("Point Light", LightType.Point, new Vector3(1, 3, 4), Quaternion.identity, new Color(1f, 0.8f, 0.6f));
            Lamp("Spot Light", LightType.Spot, new Vector3(-3, 5, 2), Quaternion.Euler(90, 0, 0), new Color(0.6f, 0.8f, 1f));

            var enemy = Box("Filth", new Vector3(0, 1, 4), new Vector3(1, 2, 1), Surface(master, "Filth", new Color(0.4f, 0.2f, 0.2f)));
            enemy.AddComponent<EnemyIdentifier>().enemyType = EnemyType.Filth;
            // A dormant enemy, as levels keep them until their arena starts.
            var stray = Box("Stray", new Vector3(-4, 1, 6), new Vector3(1, 2, 1), Surface(master, "Stray", new Color(0.3f, 0.3f, 0.35f)));
            stray.AddComponent<EnemyIdentifier>().enemyType = EnemyType.Stray;
            stray.SetActive(false);

            var water = Box("Water", new Vector3(5, -0.4f, -5), new Vector3(4, 0.2f, 4), Surface(master, "Water", new Color(0.2f, 0.45f, 0.55f)));
            water.AddComponent<BoxCollider>();
            water.AddComponent<Water>();
            new GameObject("Gore").AddComponent<BloodsplatterManager>();

            var player = new GameObject("Player");
            player.transform.position = new Vector3(0, 1, -6);
            player.AddComponent<Rigidbody>();
            player.AddComponent<NewMovement>();
            var eye = new GameObject("Main Camera") { tag = "MainCamera" };
            eye.transform.SetParent(player.transform, false);
            eye.transform.localPosition = new Vector3(0, 0.5f, 0);
            eye.AddComponent<Camera>();
            eye.AddComponent<CameraController>();
            Combat(managers, eye.transform, master);
            Portals(master);
        }

        /// <summary>
        /// A portal pair with its manager: the entry left of the start faces +z, the exit ahead on the right
        /// faces back, so through the entry the glow panel shows and the point light shines out of it. 2 s in (after the plug-in's
        /// scene build, so the clone is one made during play) the level drops a portal-aware crate beside the entry, and the
        /// portal manager has its clone made at the exit.
        /// </summary>
        private static void Portals(Shader master)
        {
            var root = new GameObject("Portals");
            var manager = root.AddComponent<ULTRAKILL.Portal.PortalManagerV2>();
            var portal = new GameObject("Portal").AddComponent<ULTRAKILL.Portal.Portal>();
            portal.transform.SetParent(root.transform, false);
            portal.entry = new GameObject("Entry").transform;
            portal.entry.SetParent(portal.transform, false);
            portal.entry.position = new Vector3(-4, 1.5f, 0);
            portal.exit = new GameObject("Exit").transform;
            portal.exit.SetParent(portal.transform, false);
            portal.exit.SetPositionAndRotation(new Vector3(4, 1.5f, 3.3f), Quaternion.Euler(0, 180, 0));
            var crate = Box("Crate", new Vector3(-5.5f, 0.4f, -0.6f), Vector3.one * 0.8f, Surface(master, "Crate", new Color(0.5f, 0.35f, 0.2f)));
            crate.AddComponent<ULTRAKILL.Portal.PortalAwareRenderer>();
            crate.SetActive(false);
            manager.StartCoroutine(Drop(crate));
        }

        private static System.Collections.IEnumerator Drop(GameObject crate)
        {
            yield return new WaitForSeconds(2f);
            crate.SetActive(true);
        }

        /// <summary>Mid-run, as the game does: an explosion spawned from its prefab, a blood stain, a water splash.</summary>
        public static void Events()
        {
            if (MonoSingleton<BloodsplatterManager>.Instance == null) return;
            var prefab = new GameObject("Explosion");
            prefab.SetActive(false);
            prefab.AddComponent<Explosion>();
            var light = prefab.AddComponent<Light>();
            light.color = new Color(1f, 0.6f, 0.2f);
            light.intensity = 8f;
            var blast = (GameObject)Object.Instantiate((Object)prefab, new Vector3(2, 1, 3), Quaternion.identity);
            blast.SetActive(true);

            MonoSingleton<BloodsplatterManager>.Instance.CreateBloodstain(new Vector3(0, 0, 3), Vector3.up, true, null);
            var body = new GameObject("Splashing Body").AddComponent<Rigidbody>();
            body.position = new Vector3(5, 0, -5);
            Object.FindObjectOfType<Water>().TrySpawnSplash(new WaterObject { Rb = body });
        }

        /// <summary>What a game level has for the player's fighting and its effects: the weapons in GunControl's slots, the fist, the input manager,
        /// the effect prefabs with their pools and references, gasoline stains, a decorative lightning, a torch, an item and a brazier.</summary>
        private static void Combat(GameObject managers, Transform eye, Shader master)
        {
            // Prefabs are assets outside the scene; they wait under an inactive holder, and their copies come out active.
            var prefabs = new GameObject("Prefabs").transform;
            prefabs.gameObject.SetActive(false);
            StandInHost.MakeAsset(prefabs.gameObject);
            var refs = managers.AddComponent<DefaultReferenceManager>();
            refs.explosion = Blast(prefabs, "Explosion", 5f);
            refs.superExplosion = Blast(prefabs, "Super Explosion", 10f);
            refs.projectile = Child(prefabs, "Projectile", new Color(1f, 0.3f, 0.1f), 4f);
            var pool = managers.AddComponent<FireObjectPool>();
            pool.fire = Child(prefabs, "Fire", new Color(1f, 0.5f, 0.15f), 6f);
            Particles(pool.fire, Glow("Fire", new Color(1f, 0.5f, 0.2f, 0.5f)), true, 1f, 20f);
            pool.simpleFire = Child(prefabs, "Simple Fire", new Color(1f, 0.5f, 0.15f), 4f);
            managers.AddComponent<StainVoxelManager>();
            managers.AddComponent<InputManager>();
            var gasoline = Child(prefabs, "GasolineProjectile");
            gasoline.AddComponent<Rigidbody>();
            gasoline.AddComponent<GasolineProjectile>();
            AssetHelper.Prefabs["Assets/Prefabs/Attacks and Projectiles/GasolineProjectile.prefab"] = gasoline;
            var dust = Child(prefabs, "Impact Dust");
            Particles(dust, new Material(Shader.Find("Particles/Alpha Blended")) { name = "Dust", renderQueue = 3000 }, false, 1f, 100f);
            eye.GetComponentInParent<NewMovement>().impactDust = dust;

            // The game's slots: 1 revolver, 2 shotgun, 3 nailgun (not stood in), 4 railcannon; the revolver is out.
            var guns = Child(eye, "Guns");
            var revolver = Child(guns.transform, "Revolver").AddComponent<Revolver>();
            revolver.revolverBeam = Beam(prefabs, "Revolver Beam", BeamType.Revolver, new Color(1f, 0.9f, 0.5f));
            revolver.coin = Child(prefabs, "Coin", new Color(1f, 0.8f, 0.3f), 1f);
            revolver.coin.AddComponent<Rigidbody>();
            revolver.gunBarrel = Child(revolver.transform, "Barrel");
            revolver.gunBarrel.transform.localPosition = new Vector3(0.35f, -0.3f, 0.6f);
            var shotgun = Child(guns.transform, "Shotgun");
            shotgun.AddComponent<Shotgun>().bullet = Child(prefabs, "Shotgun Pellets", new Color(1f, 0.7f, 0.3f), 3f);
            var railcannon = Child(guns.transform, "Railcannon");
            railcannon.AddComponent<Railcannon>().beam = Beam(prefabs, "Railcannon Beam", BeamType.Railgun, new Color(0.3f, 0.8f, 1f));
            var control = guns.AddComponent<GunControl>();
            control.slots.AddRange(new List<GameObject>[] { new() { revolver.gameObject }, new() { shotgun }, new(), new() { railcannon } });
            shotgun.SetActive(false);
            railcannon.SetActive(false);
            control.currentWeapon = revolver.gameObject;
            control.currentSlotIndex = 1;

            // FistControl finds its punch as it wakes.
            var arm = Child(eye, "Arm");
            Child(arm.transform, "Punch").AddComponent<Punch>();
            arm.AddComponent<FistControl>();

            var torch = Box("Torch", new Vector3(-2, 0.3f, -3), new Vector3(0.1f, 0.6f, 0.1f), Surface(master, "Torch", new Color(0.4f, 0.25f, 0.1f)));
            torch.AddComponent<ItemIdentifier>().itemType = ItemType.Torch;
            torch.AddComponent<Torch>();
            Child(torch.transform, "Flame", new Color(1f, 0.55f, 0.2f), 4f);
            Box("Skull", new Vector3(2, 0.15f, -3), Vector3.one * 0.3f, Surface(master, "Skull", new Color(0.8f, 0.75f, 0.65f))).AddComponent<ItemIdentifier>().itemType = ItemType.Skull;
            Box("Brazier", new Vector3(3, 0.5f, 0), Vector3.one, Surface(master, "Brazier", new Color(0.25f, 0.25f, 0.25f))).AddComponent<Flammable>();

            // The bolt reads its flash as it wakes.
            var bolt = new GameObject("Lightning");
            bolt.SetActive(false);
            bolt.transform.position = new Vector3(-6, 0, 8);
            var strike = bolt.AddComponent<LightningStrikeDecorative_Animated>();
            strike.flash = Child(bolt.transform, "Flash", new Color(0.7f, 0.8f, 1f), 40f).GetComponent<Light>();
            strike.lightningAnim = bolt.AddComponent<AnimatedTexture>();
            bolt.SetActive(true);
        }

        /// <summary>A child object, with a point light when range is above 0.</summary>
        private static GameObject Child(Transform parent, string name, Color color = default, float range = 0f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            if (range <= 0f) return go;
            var light = go.AddComponent<Light>();
            light.color = color;
            light.intensity = 4f;
            light.range = range;
            return go;
        }

        /// <summary>An additive material, as the game's glowing effects are drawn with.</summary>
        private static Material Glow(string name, Color tint)
        {
            var material = new Material(Shader.Find("Particles/Additive")) { name = name, renderQueue = 3000 };
            material.SetColor("_TintColor", tint);
            return material;
        }

        /// <summary>A particle system emitting at rate for a moment, or all along when it loops.</summary>
        private static void Particles(GameObject go, Material material, bool loop, float lifetime, float rate)
        {
            var system = go.AddComponent<ParticleSystem>();
            system.main.loop = loop;
            system.main.duration = 0.2f;
            system.main.startLifetime = lifetime;
            system.main.maxParticles = 50;
            system.emission.rateOverTime = rate;
            go.AddComponent<ParticleSystemRenderer>().sharedMaterial = material;
        }

        /// <summary>An explosion that grows to size, with its light and a burst of particles.</summary>
        private static GameObject Blast(Transform prefabs, string name, float size)
        {
            var go = Child(prefabs, name, new Color(1f, 0.6f, 0.2f), size * 2f);
            go.AddComponent<Explosion>().maxSize = size;
            Particles(go, Glow(name, new Color(1f, 0.6f, 0.2f, 0.5f)), false, 0.5f, 250f);
            return go;
        }

        /// <summary>A beam: its light and a two-point line.</summary>
        private static GameObject Beam(Transform prefabs, string name, BeamType type, Color color)
        {
            var go = Child(prefabs, name, color, 5f);
            go.AddComponent<RevolverBeam>().beamType = type;
            var line = go.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.widthMultiplier = 0.2f;
            line.sharedMaterial = Glow(name, color);
            return go;
        }

        private static Material Surface(Shader shader, string name, Color color)
        {
            var m = new Material(shader) { name = name };
            m.SetColor("_Color", color);
            return m;
        }

        private static void Lamp(string name, LightType type, Vector3 at, Quaternion rotation, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetPositionAndRotation(at, rotation);
            var l = go.AddComponent<Light>();
            l.type = type;
            l.color = color;
            l.intensity = 3f;
            l.range = 12f;
        }

        /// <summary>Level geometry that stops rays and bodies: a box collider on the Environment layer.</summary>
        private static GameObject Solid(GameObject go)
        {
            go.layer = LayerMask.NameToLayer("Environment");
            go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>A box of the given size with a mesh, renderer and material.</summary>
        private static GameObject Box(string name, Vector3 center, Vector3 size, Material material)
        {
            var go = new GameObject(name);
            go.transform.position = center;
            go.transform.localScale = size;
            var verts = new Vector3[24];
            var normals = new Vector3[24];
            var tris = new int[36];
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            for (int f = 0; f < 6; f++)
            {
                Vector3 n = axes[f], u = f < 2 ? Vector3.forward : Vector3.right, v = Vector3.Cross(n, u);
                for (int c = 0; c < 4; c++)
                {
                    verts[f * 4 + c] = 0.5f * (n + ((c & 1) == 0 ? -u : u) + (c < 2 ? -v : v));
                    normals[f * 4 + c] = n;
                }
                int[] quad = { 0, 2, 1, 1, 2, 3 };
                for (int k = 0; k < 6; k++) tris[f * 6 + k] = f * 4 + quad[k];
            }
            var mesh = new Mesh { name = name, vertices = verts, normals = normals, triangles = tris };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }
    }
}
