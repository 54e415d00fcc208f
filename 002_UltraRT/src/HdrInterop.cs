using System;
using System.Runtime.InteropServices;
using BepInEx;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Exports of UltraRT.Native.dll for HDR10 output (InitHdr). InitHdr checks both struct
        // sizes against UltraRT_Hdr_GetFrameSize / GetParamsSize before anything is sent.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int HdrIntFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr HdrPtrFn();
        /// <summary>Fills [0] display peak nits, [1] width, [2] height, [5] the Windows SDR white.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int HdrInfoFn([In, Out] double[] info);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void HdrSetParamsFn(ref HdrParams p);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void HdrSetFrameFn(int slot, ref HdrFrame f);
        /// <summary>A null path captures the PNG only, without the raw HDR10 file.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private delegate int HdrCaptureFn(string path);
        /// <summary>Copies pending native log text (ASCII) into buf; returns the byte count.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int HdrTakeLogFn(byte[] buf, int capacity);

        /// <summary>Display parameters, sent whenever one changes (HdrPushParams compares field by field).</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct HdrParams
        {
            public float paperNits, peakNits, gamma22, tolLo, tolHi, sdrBoost, debug, gainMax, gainStrength,
                gainFloor, nativeTolLo, nativeTolHi, gameGamma, colorPrecision;
        }

        /// <summary>
        /// One frame's image for the swapchain: a native texture pointer, its size, what it holds
        /// (0 gain map, 1 linear gain, 2 late effects, 4 native half-float scene) and the UV mapping.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct HdrFrame
        {
            public IntPtr gain;
            public int width, height, flags;
            public float uvScaleX, uvScaleY, uvOffsetX, uvOffsetY;
        }
    }
}
