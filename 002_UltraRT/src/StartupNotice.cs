/*
 * Tells the player why UltraRT is inactive and shows the message as an on-screen panel. Reason
 * runs three checks in order (DirectX 12, DXR support, shader file) and returns the first failure
 * as a title and body, or (null, null). Show adds a StartupNotice component holding that text.
 * Update waits until a scene other than Intro or Bootstrap is current and then records a start
 * time. OnGUI draws the panel from that time until 30 s have passed or it is clicked, and then
 * sets _closed. On the next Update the component destroys itself, and OnDestroy frees the
 * background texture.
 */
using UnityEngine;

namespace UltraRT;

// Explains why UltraRT cannot run (no DirectX 12, no DXR support, or a missing/damaged shader file).
// Shown over gameplay once a real scene is loaded, for up to 30 s or until clicked.
internal sealed class StartupNotice : MonoBehaviour
{
    /// <summary>
    /// Also drives the countdown shown in the panel's last line.
    /// </summary>
    public const float Seconds = 30f;
    public const string LaunchOptions = "-force-d3d12 -force-gfx-jobs legacy";

    /// Why UltraRT is not active, or (null, null) when it is; the body carries the steps.
    /// <paramref name="bundleMissing"/> is the loader's verdict (a missing or torn asset file).
    public static (string title, string body) Reason(bool bundleMissing, string bundlePath)
    {
        var api = SystemInfo.graphicsDeviceType;
        // Only the first failing check is reported. On DirectX 11, for example, a missing shader
        // file is not mentioned.
        if (api != UnityEngine.Rendering.GraphicsDeviceType.Direct3D12)
            return ("UltraRT is off: the game is running on " + ApiName(api) + ", ray tracing needs DirectX 12",
                "Add these launch options and restart the game:\n\n      " + LaunchOptions
                + "\n\nr2modman / Thunderstore Mod Manager: Settings > Debugging > Set launch parameters." +
                  "\nSteam: right-click ULTRAKILL > Properties > General > Launch Options." +
                  "\n-force-gfx-jobs legacy avoids a Unity DirectX 12 freeze when large levels unload.");
        if (!SystemInfo.supportsRayTracing)
            return ("UltraRT is off: this GPU or driver has no DirectX 12 ray tracing (DXR)",
                "The game runs on DirectX 12, but " + SystemInfo.graphicsDeviceName + " reports no ray tracing support." +
                "\nUltraRT needs a DXR GPU (NVIDIA RTX 20 series or newer, AMD RX 6000 or newer, Intel Arc) and a current driver." +
                "\nThe game runs as normal without it; you can disable the mod in your mod manager.");
        if (bundleMissing)
            return ("UltraRT is off: its shader file is missing or damaged",
                "Could not load " + bundlePath + "." +
                "\nReinstall UltraRT (in r2modman: uninstall and install it again).");
        // An empty title makes Show return without adding the component.
        return (null, null);
    }

    /// <summary>
    /// APIs not listed fall back to the enum name.
    /// </summary>
    private static string ApiName(UnityEngine.Rendering.GraphicsDeviceType t) => t switch
    {
        UnityEngine.Rendering.GraphicsDeviceType.Direct3D11 => "DirectX 11",
        UnityEngine.Rendering.GraphicsDeviceType.Vulkan => "Vulkan",
        UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore => "OpenGL",
        _ => t.ToString(),
    };

    public static void Show(GameObject host, string title, string body)
    {
        // With a null host or an empty title, no notice is created.
        if (host == null || string.IsNullOrEmpty(title)) return;
        var n = host.AddComponent<StartupNotice>();
        n._title = title;
        n._body = body;
    }

    private string _title, _body;
    /// <summary>
    /// A negative value means "not started": OnGUI draws nothing until Update records a time.
    /// </summary>
    private float _since = -1f;
    private bool _closed;
    private GUIStyle _titleStyle, _bodyStyle, _boxStyle;
    private Texture2D _bg;

    private void Update()
    {
        // OnGUI only sets _closed, and the component is destroyed here on the next frame.
        if (_closed) { Destroy(this); return; }
        if (_since >= 0f) return;
        string scene;
        // If CurrentScene throws, the scene counts as not ready, and the check runs again next
        // frame.
        try { scene = SceneHelper.CurrentScene; } catch { return; }
        if (string.IsNullOrEmpty(scene) || scene == "Intro" || scene == "Bootstrap") return;
        _since = Time.realtimeSinceStartup;
    }

    private void OnGUI()
    {
        if (_closed || _since < 0f) return;
        var elapsed = Time.realtimeSinceStartup - _since;
        // When the timeout passes, _closed is set without drawing, and Update then removes the
        // component.
        if (elapsed > Seconds) { _closed = true; return; }

        // Styles are built on first draw inside OnGUI, because GUI.skin is only usable there.
        if (_titleStyle == null)
        {
            _bg = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            _bg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.85f));
            _bg.Apply();
            _boxStyle = new GUIStyle { normal = { background = _bg }, padding = new RectOffset(24, 24, 18, 18) };
            _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, wordWrap = true, normal = { textColor = new Color(1f, 0.35f, 0.25f) } };
            _bodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = true, normal = { textColor = Color.white } };
        }

        // Lay the panel out at 1080p-equivalent size so it reads the same on 4K.
        float s = Mathf.Max(1f, Screen.height / 1080f);
        // The original matrix is restored once drawing and click handling are done.
        var save = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
        // At 3840x2160, s is 2, so the virtual width is 1920 and W is min(980, 1880) = 980. At
        // 800x600, s is 1 and W is 760.
        float W = Mathf.Min(980f, Screen.width / s - 40f);

        float x = (Screen.width / s - W) * 0.5f;
        // The 48 is the 24-pixel padding on each side of the box.
        float hTitle = _titleStyle.CalcHeight(new GUIContent(_title), W - 48f);
        float hBody = _bodyStyle.CalcHeight(new GUIContent(_body), W - 48f);
        var closeLine = string.Format("UltraRT {0}. Click to close; closes by itself in {1} s. Details: BepInEx\\LogOutput.log.",
            "0.3.0", Mathf.CeilToInt(Seconds - elapsed));
        float hClose = _bodyStyle.CalcHeight(new GUIContent(closeLine), W - 48f);
        // The 36 is the top and bottom padding (18 each), and the 24 is the two 12-pixel gaps
        // between the labels.
        var rect = new Rect(x, 60f, W, hTitle + hBody + hClose + 36f + 24f);

        GUI.Box(rect, GUIContent.none, _boxStyle);
        GUI.Label(new Rect(x + 24f, rect.y + 18f, W - 48f, hTitle), _title, _titleStyle);
        GUI.Label(new Rect(x + 24f, rect.y + 18f + hTitle + 12f, W - 48f, hBody), _body, _bodyStyle);
        var old = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, 0.6f);
        GUI.Label(new Rect(x + 24f, rect.y + 18f + hTitle + 12f + hBody + 12f, W - 48f, hClose), closeLine, _bodyStyle);
        GUI.color = old;

        // Click anywhere on it to dismiss; the mouse position travels through the GUI matrix.
        var e = Event.current;
        // Calling e.Use marks the click as consumed for any GUI handlers that run after this one.
        if (e != null && e.type == EventType.MouseDown && rect.Contains(e.mousePosition)) { _closed = true; e.Use(); }
        GUI.matrix = save;
    }

    private void OnDestroy()
    {
        // The 1x1 texture is created with HideAndDontSave, which keeps it out of automatic
        // cleanup, so it is destroyed here.
        if (_bg != null) Destroy(_bg);
    }
}
