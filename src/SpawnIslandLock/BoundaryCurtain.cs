/*
 * Draws the boundary on a client as a translucent wall that fades in as the local player
 * approaches. Tick says hello to the server every 15 seconds until an edge list arrives, and
 * Receive checks and stores that list. The next Tick turns it into a mesh standing on the ground
 * along each segment. Every Tick after that recolours the mesh so only the part near the player
 * shows.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpawnIslandLock
{
    internal sealed class BoundaryCurtain
    {
        private const float Height = 6f, Step = 2f, FullAlpha = 1f;
        private static readonly Color Tint = new Color(0.55f, 0.85f, 1f, 1f);
        private readonly ManualLogSource log;
        private ZRoutedRpc registered;
        private float greetAt;
        private bool answered, shaderMissing;
        private GameObject curtain;
        private Mesh mesh;
        private Vector3[] vertices = new Vector3[0];
        private Color[] colors = new Color[0];
        private List<Vector4> pending;

        internal BoundaryCurtain(ManualLogSource log) { this.log = log; }

        internal void Tick()
        {
            ZNet net = ZNet.instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // On the server, or with no session, the curtain is hidden once and the handler
            // registration is forgotten.
            if (net == null || rpc == null || net.IsServer())
            {
                if (registered != null) { registered = null; Clear(); }
                return;
            }
            // The edge handler is registered once per routed RPC instance, and the greeting
            // restarts with it.
            if (!ReferenceEquals(registered, rpc))
            {
                registered = rpc; greetAt = 0f; answered = false; Clear();
                rpc.Register<ZPackage>(BoundaryVisual.EdgesRpc, Receive);
            }
            Player player = Player.m_localPlayer;
            if (!player) return;
            if (!answered && Time.unscaledTime >= greetAt)
            {
                greetAt = Time.unscaledTime + 15f;
                rpc.InvokeRoutedRPC(BoundaryVisual.HelloRpc);
            }
            // Edges are built here rather than in Receive, and only the latest list received
            // between ticks is built.
            if (pending != null) { Build(pending); pending = null; }
            Fade(player.transform.position);
        }

        private void Receive(long sender, ZPackage package)
        {
            ZNetPeer server = ZNet.instance ? ZNet.instance.GetServerPeer() : null;
            if (registered == null || server == null || sender != server.m_uid) return;
            int count = package.ReadInt();
            // Counts outside 0 to 4096 are rejected before anything is allocated; an empty list
            // later hides the curtain.
            if (count < 0 || count > 4096) return;
            List<Vector4> edges = new List<Vector4>(count);
            for (int i = 0; i < count; i++)
                edges.Add(new Vector4(package.ReadSingle(), package.ReadSingle(), package.ReadSingle(), package.ReadSingle()));
            // Any accepted reply, even an empty one, stops the hello messages.
            pending = edges; answered = true;
        }

        private void Build(List<Vector4> edges)
        {
            if (edges.Count == 0) { Clear(); return; }
            if (!curtain && !Create()) return;
            List<Vector3> vs = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            foreach (Vector4 edge in edges)
            {
                Vector3 a = new Vector3(edge.x, 0f, edge.y), b = new Vector3(edge.z, 0f, edge.w);
                // Each edge is split into ground-following pieces at most Step long; an 8-unit
                // edge gives 4 pieces of 2 units, each a quad of 4 vertices and 2 triangles.
                int parts = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / Step));
                for (int i = 0; i < parts; i++)
                {
                    Vector3 l = Ground(Vector3.Lerp(a, b, i / (float)parts));
                    Vector3 r = Ground(Vector3.Lerp(a, b, (i + 1) / (float)parts));
                    int start = vs.Count;
                    // Each quad's vertices go bottom-left, bottom-right, top-left, top-right, from
                    // 0.5 below ground to Height above it; Fade relies on this pairing.
                    vs.Add(l + Vector3.down * 0.5f); vs.Add(r + Vector3.down * 0.5f);
                    vs.Add(l + Vector3.up * Height); vs.Add(r + Vector3.up * Height);
                    // U runs along x + z, so the texture continues across pieces; V is 0 at the
                    // bottom and 1 at the top.
                    float pl = (l.x + l.z) / 4f, pr = (r.x + r.z) / 4f;
                    uvs.Add(new Vector2(pl, 0f)); uvs.Add(new Vector2(pr, 0f));
                    uvs.Add(new Vector2(pl, 1f)); uvs.Add(new Vector2(pr, 1f));
                    tris.Add(start); tris.Add(start + 2); tris.Add(start + 1);
                    tris.Add(start + 1); tris.Add(start + 2); tris.Add(start + 3);
                }
            }
            // An oversized mesh is not applied, and the previous one stays shown.
            if (vs.Count > 60000) return;
            vertices = vs.ToArray(); colors = new Color[vertices.Length];
            mesh.Clear(); mesh.vertices = vertices; mesh.uv = uvs.ToArray(); mesh.triangles = tris.ToArray(); mesh.colors = colors;
            mesh.RecalculateBounds(); curtain.SetActive(true);
        }

        private static Vector3 Ground(Vector3 point)
        {
            float height = 0f;
            ZoneSystem zone = ZoneSystem.instance;
            if (zone)
            { zone.GetGroundHeight(point, out height); height = Mathf.Max(height, zone.m_waterLevel); }
            point.y = height; return point;
        }

        private void Fade(Vector3 player)
        {
            if (!curtain || !curtain.activeSelf || vertices.Length == 0) return;
            // Each vertex pair takes the colour worked out for its first vertex. Alpha is full
            // within 10 units of the player and falls linearly to 0 at 36; at 23 units it is 0.5.
            for (int i = 0; i < vertices.Length; i += 2)
            {
                Vector3 v = vertices[i];
                float distance = new Vector2(v.x - player.x, v.z - player.z).magnitude;
                float fade = Mathf.Clamp01((36f - distance) / 26f);
                Color c = Tint; c.a = FullAlpha * fade; colors[i] = c; colors[i + 1] = c;
            }
            mesh.colors = colors;
        }

        private bool Create()
        {
            // A missing shader is remembered, so the lookup and the warning happen only once.
            if (shaderMissing) return false;
            Shader shader = Shader.Find("Sprites/Default");
            if (!shader) { shaderMissing = true; log.LogWarning("The boundary curtain shader is unavailable. The boundary still applies."); return false; }
            // The object is kept across scene loads until Destroy removes it.
            curtain = new GameObject("Spawn Island Lock boundary"); Object.DontDestroyOnLoad(curtain);
            mesh = new Mesh(); mesh.MarkDynamic();
            curtain.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = curtain.AddComponent<MeshRenderer>();
            Material material = new Material(shader); material.mainTexture = Pattern(); renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            return true;
        }

        private static Texture2D Pattern()
        {
            Texture2D texture = new Texture2D(32, 64, TextureFormat.RGBA32, true);
            texture.wrapModeU = TextureWrapMode.Repeat; texture.wrapModeV = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[32 * 64];
            for (int y = 0; y < 64; y++)
            {
                float u = (y + 0.5f) / 64f;
                // Alpha depends only on height: a faint layer that thins toward the top, plus a
                // strong band in the lowest 12%. That gives about 0.7 in the bottom row and about
                // 0.09 halfway up.
                float fadeOutside = 0.28f * Mathf.Pow(1f - u, 1.6f);
                float fadeInside = u < 0.12f ? 0.75f * (1f - u / 0.12f) : 0f;
                float alpha = Mathf.Clamp01(Mathf.Max(fadeOutside, fadeInside));
                for (int x = 0; x < 32; x++) pixels[y * 32 + x] = new Color(1f, 1f, 1f, alpha);
            }
            texture.SetPixels(pixels); texture.Apply(true); return texture;
        }

        private void Clear()
        { vertices = new Vector3[0]; colors = new Color[0]; pending = null; if (mesh) mesh.Clear(); if (curtain) curtain.SetActive(false); }
        // The mesh, material and texture made in Create are destroyed with the object.
        internal void Destroy()
        {
            if (!curtain) return;
            Material material = curtain.GetComponent<MeshRenderer>().sharedMaterial;
            Object.Destroy(material.mainTexture); Object.Destroy(material); Object.Destroy(mesh); Object.Destroy(curtain);
        }
    }
}
