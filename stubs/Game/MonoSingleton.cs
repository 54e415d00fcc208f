// Stand-in for the game's MonoSingleton / MonoSingleton<T> (Assembly-CSharp): one live instance per type, registered in Awake.
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class MonoSingleton : MonoBehaviour
{
    private static readonly Dictionary<Type, MonoSingleton> Instances = new Dictionary<Type, MonoSingleton>();

    // Null when none of that type woke up, or it was destroyed since.
    public static object GetInstance(Type type)
        => Instances.TryGetValue(type, out var instance) && instance != null ? instance : null;

    protected virtual void Awake() => Instances[GetType()] = this;
}

public abstract class MonoSingleton<T> : MonoSingleton where T : MonoSingleton<T>
{
    public static T Instance => GetInstance(typeof(T)) as T;
}
