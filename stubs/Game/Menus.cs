// Stand-in for the game's post-process handler, cheats, level title and teleport menu (Assembly-CSharp).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public class PostProcessV2_Handler : MonoSingleton<PostProcessV2_Handler>
{
    public RenderTexture mainTex, depthBuffer, reusableBufferA, viewNormal;
    public Camera mainCam, hudCam, virtualCam;
    private CommandBuffer outlineCB;
    private bool reinitializeTextures;
    private int width, height;

    private void Start()
    {
        if (mainCam == null && MonoSingleton<CameraController>.Instance != null) mainCam = MonoSingleton<CameraController>.Instance.cam;
        SetupRTs();
        SetupOutlines(false);
    }

    private void Update()
    {
        if (reinitializeTextures || width != Screen.width || height != Screen.height) SetupRTs();
    }

    /// <summary>
    /// force is ignored and the command buffer stays empty here, so no outlines are drawn, unlike
    /// the game's handler.
    /// </summary>
    public void SetupOutlines(bool force)
    {
        if (mainCam == null) return;
        if (outlineCB == null) outlineCB = new CommandBuffer { name = "Outlines" };
        mainCam.RemoveCommandBuffer(CameraEvent.AfterEverything, outlineCB);
        mainCam.AddCommandBuffer(CameraEvent.AfterEverything, outlineCB);
    }

    // (Re)creates the game's screen targets at the current resolution.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupRTs()
    {
        reinitializeTextures = false;
        width = Screen.width;
        height = Screen.height;
        foreach (var old in new[] { mainTex, depthBuffer, reusableBufferA, viewNormal })
            if (old != null) old.Release();
        mainTex = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32) { name = "Main" };
        reusableBufferA = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32) { name = "Reusable Buffer A" };
        viewNormal = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBHalf) { name = "View Normal" };
        depthBuffer = new RenderTexture(width, height, 32, RenderTextureFormat.Depth) { name = "Depth" };
    }
}

public interface ICheat
{
    bool IsActive { get; set; }
}

namespace ULTRAKILL.Cheats
{
    public class Invincibility : ICheat
    {
        private static Invincibility _lastInstance;

        public Invincibility() => _lastInstance = this;

        public bool IsActive { get; set; }
    }

    public class BlindEnemies : ICheat
    {
        private static BlindEnemies _lastInstance;

        public BlindEnemies() => _lastInstance = this;

        public bool IsActive { get; set; }
    }

    public class DisableEnemySpawns : ICheat
    {
        public bool IsActive { get; set; }
    }
}

public class CheatsManager : MonoSingleton<CheatsManager>
{
    private readonly List<ICheat> cheats = new List<ICheat>
    {
        new ULTRAKILL.Cheats.Invincibility(), new ULTRAKILL.Cheats.BlindEnemies(), new ULTRAKILL.Cheats.DisableEnemySpawns(),
    };

    public T GetCheatInstance<T>() where T : ICheat => cheats.OfType<T>().FirstOrDefault();

    public void SetCheatActive(ICheat cheat, bool active, bool showNotification)
    {
        if (cheat != null) cheat.IsActive = active;
    }
}

public class CheatsController : MonoSingleton<CheatsController>
{
    public GameObject cheatsTeleportPanel, cheatsEnabledPanel, cheatsInfoPanel;

    public void ActivateCheats()
    {
        if (cheatsEnabledPanel != null) cheatsEnabledPanel.SetActive(true);
        if (cheatsInfoPanel != null) cheatsInfoPanel.SetActive(true);
    }

    public void ShowTeleportPanel()
    {
        if (cheatsTeleportPanel != null) cheatsTeleportPanel.SetActive(true);
    }
}

public class LevelNamePopup : MonoSingleton<LevelNamePopup>
{
    public Behaviour layerText, nameText;
}

// The teleport menu: one copy of the button template per checkpoint, then the template hides.
public class TeleportCheat : MonoBehaviour
{
    public GameObject buttonTemplate;

    private void OnEnable()
    {
        if (buttonTemplate != null && buttonTemplate.activeSelf) GenerateList();
    }

    private void GenerateList()
    {
        foreach (var checkpoint in FindObjectsOfType<CheckPoint>())
        {
            // The copies get only the checkpoint's name here and do nothing when pressed, while
            // the game's menu buttons teleport to their checkpoint.
            var button = Instantiate(buttonTemplate, buttonTemplate.transform.parent);
            button.name = checkpoint.name;
        }
        buttonTemplate.SetActive(false);
    }
}
