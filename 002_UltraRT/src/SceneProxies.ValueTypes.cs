/*
 * Declares the value types SceneProxies uses: a three-state enum, per-side and per-image records
 * of vectors, scalars and matrices, a vertex record, and a record that groups a renderer with its
 * mesh, material arrays and flags.
 */
using System;
using UnityEngine;

namespace UltraRT
{
    internal sealed partial class SceneProxies : IDisposable
    {
        private enum DispState
        {
            Moving,
            Frozen,
            Original
        }

        /// <summary>
        /// Kept private. It carries both a Travel and a Back matrix, while PortalImage exposes only
        /// Travel.
        /// </summary>
        private struct ImageSide
        {
            public int Index;
            public Vector3 C;
            public Vector3 F;
            public Vector3 Ax;
            public Vector3 Ay;
            public Vector3 ExitC;
            public Vector3 ExitDir;
            public Vector3 ExitAx;
            public Vector3 ExitAy;
            public float Hw;
            public float Hh;
            public float Rad;
            public float Span;
            public float ExitView;
            public Matrix4x4 Travel;
            public Matrix4x4 Back;
            public bool MirrorLike;
        }

        /// <summary>
        /// The only type declared here as public, so it is the one that can be handed out of
        /// SceneProxies.
        /// </summary>
        public struct PortalImage
        {
            public Vector3 Pos;
            public Vector3 Exit;
            public float ExitView;
            public Matrix4x4 Travel;
            public float Distance;
            public float ExitDistance;
            public bool ExitFacesLight;
            public Vector3 ExitDir;
            public Vector3 ExitAx;
            public Vector3 ExitAy;
            public bool MirrorLike;
            public float Span;
            public int Side;
        }

        private struct RestVertex
        {
            public Vector3 Pos;
            public Vector3 Nrm;
            public Vector4 Col;
            public Vector2 Uv;
            public uint Slot;
        }

        private struct SdCandidate
        {
            public MeshRenderer Renderer;
            public Mesh Mesh;
            /// <summary>
            /// A candidate holds the source and proxy material arrays side by side with its
            /// renderer and mesh.
            /// </summary>
            public Material[] SourceMats;
            public Material[] ProxyMats;
            public bool TwoSided;
            public bool SkyWall;
            public uint LayerId;
        }
    }
}
