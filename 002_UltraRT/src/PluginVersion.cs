/*
 * Declares the plugin's version constant, the reflection mode values, and a menu-building
 * interface with one callback per setting kind: boolean, float and enum choice.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using PluginConfig;
using PluginConfig.API;
using PluginConfig.API.Decorators;
using TMPro;
using UltraRT.Bench;
using UltraRT.Cinematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = System.Object;

namespace UltraRT;

internal enum ReflMode
{
    None = 0,
    Specular = 1,
    Blend = 2,
    Additive = 3,
}

internal static class PluginVersion
{
    public const string Number = "0.3.0";
}

internal interface IMenuBuilder
{
    void Bool(BoolSetting s);
    void Float(FloatSetting s);
    /// <summary>
    /// The constraint limits E to enum types, so a single method covers choice settings of any
    /// enum.
    /// </summary>
    void Choice<E>(ChoiceSetting<E> s) where E : struct, Enum;
}
