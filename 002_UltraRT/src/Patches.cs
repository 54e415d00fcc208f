/*
 * installs Harmony hooks that report newly created objects to other code. instantiations pass
 * through Spawned, which forwards every result to EffectSpawns and, while CollectSpawns is true,
 * queues the result's GameObject in PendingSpawns. portal clones and enabled enemies go into
 * PendingHierarchies instead. nothing is hooked until Apply runs, and the reflective hooks that
 * fail leave their Hooked flag false and store a message in their error string.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UltraRT;

internal static class Patches
{
	/// <summary>
	/// filled by the portal clone and enemy enable hooks with no size limit; enemies are added
	/// whether or not spawns are being collected.
	/// </summary>
	public static readonly List<GameObject> PendingHierarchies = new();
	// objects spawned while CollectSpawns is set
	public static readonly List<GameObject> PendingSpawns = new();
	public static bool CollectSpawns;
	public static bool SpawnsOverflowed;
	/// <summary>
	/// SpawnCount still counts spawns past this limit, and SpawnsOverflowed records that some were
	/// dropped.
	/// </summary>
	public const int MaxPendingSpawns = 4096;
	public static int SpawnCount;
	public static bool GenericInstantiateHooked;
	public static string GenericInstantiateError;
	// portal clone interception: PortalAwareRenderer.CreateClone
	public static bool PortalClonesHooked;
	public static int PortalClones;
	public static string PortalClonesError;

	/// Applies every HarmonyPatch class in the assembly, the hook modules, and a postfix on the
	/// generic Object.Instantiate<T>(original).
	public static void Apply(string id)
	{
		var harmony = new Harmony(id);
		harmony.PatchAll(typeof(Patches).Assembly);
		PatchPortalClones(harmony);
		BloodWet.Patch(harmony);
		WaterSplashHooks.Patch(harmony);
		CombatHooks.Patch(harmony);
		try
		{
			// First throws when no one-parameter generic Instantiate exists, and the catch then
			// stores the message and leaves the flag false; the postfix is placed on the
			// instantiation with T = Object.
			var gen = typeof(Object).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
				.First(m => m.Name == "Instantiate" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);
			harmony.Patch(gen.MakeGenericMethod(typeof(Object)),
				postfix: new HarmonyMethod(typeof(Patches).GetMethod(nameof(GenericInstantiatePostfix),
					System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
			GenericInstantiateHooked = true;
		}
		catch (System.Exception e) { GenericInstantiateError = e.Message; }
	}

	// hook PortalAwareRenderer.CreateClone (field looked up on first use): the postfix records
	// the clone's GameObject while spawns are being collected.
	private static System.Reflection.FieldInfo _cloneObjectField;

	private static void PatchPortalClones(Harmony harmony)
	{
		try
		{
			// a missing type or method yields a message instead of an exception, so Apply
			// continues without this hook.
			System.Type prType = AccessTools.TypeByName("ULTRAKILL.Portal.PortalAwareRenderer");
			var method = prType != null ? AccessTools.Method(prType, "CreateClone") : null;
			if (method == null)
			{
				PortalClonesError = "PortalAwareRenderer.CreateClone not found";
				return;
			}
			harmony.Patch(method, postfix: new HarmonyMethod(
				typeof(Patches).GetMethod(nameof(PortalClonePostfix), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
			PortalClonesHooked = true;
		}
		catch (System.Exception e) { PortalClonesError = e.Message; }
	}

	private static void PortalClonePostfix(object __result)
	{
		// errors are swallowed so nothing thrown here escapes into the patched call.
		try
		{
			if (__result == null || !CollectSpawns) return;
			// the field is resolved from the first result's type and reused for all later clones.
			if (_cloneObjectField == null)
				_cloneObjectField = AccessTools.Field(__result.GetType(), "GameObject");
			var go = _cloneObjectField?.GetValue(__result) as GameObject;
			if (go != null)
			{
				PendingHierarchies.Add(go);
				PortalClones++;
			}
		}
		catch (System.Exception) { }
	}

	private static void GenericInstantiatePostfix(object __result)
		=> Spawned(__result as Object);

	private static void Spawned(Object result)
	{
		// runs before the collection check, so EffectSpawns sees every instantiation, including
		// null results.
		EffectSpawns.OnSpawn(result);
		if (!CollectSpawns || result == null) return;
		GameObject go = result as GameObject;
		// a component result is mapped to its GameObject.
		if (go == null && result is Component comp) go = comp.gameObject;
		if (go == null) return;
		SpawnCount++;
		// once 4096 entries are queued, later spawns are dropped but still counted.
		if (PendingSpawns.Count >= MaxPendingSpawns) { SpawnsOverflowed = true; return; }
		PendingSpawns.Add(go);
	}

	// non-generic Object.Instantiate overloads returning Object, except (original, Transform parent).
	[HarmonyPatch]
	private static class InstantiatePatch
	{
		/// <summary>
		/// selects non-generic overloads that return Object, leaving out any two-parameter overload
		/// whose second parameter is a Transform.
		/// </summary>
		private static IEnumerable<System.Reflection.MethodBase> TargetMethods() => typeof(Object)
			.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
			.Where(m => m.Name == "Instantiate" && !m.IsGenericMethodDefinition
				&& m.ReturnType == typeof(Object))
			.Where(m => m.GetParameters().Length != 2
				|| m.GetParameters()[1].ParameterType != typeof(Transform));

		private static void Postfix(Object __result) => Spawned(__result);
	}

	[HarmonyPatch(typeof(EnemyIdentifier), "OnEnable")]
	private static class EnemyEnablePatch
	{
		private static void Postfix(EnemyIdentifier __instance)
		{
			// runs on every enable, so a re-enabled enemy is queued again.
			if (__instance != null) PendingHierarchies.Add(__instance.gameObject);
		}
	}

	[HarmonyPatch(typeof(StaticSceneOptimizer), nameof(StaticSceneOptimizer.SetupMeshes))]
	private static class StaticSceneOptimizerSetupMeshesPatch
	{
		// runs before SetupMeshes: OriginalMaterials captures the static renderers here
		private static void Prefix(StaticSceneOptimizer __instance)
		{
			// exceptions from Capture are swallowed so that SetupMeshes still runs.
			try { if (__instance != null) OriginalMaterials.Capture(__instance.staticMRends); } catch (System.Exception) { }
		}
	}
}
