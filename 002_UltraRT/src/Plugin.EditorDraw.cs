using UnityEngine;

namespace UltraRT
{
    public partial class Plugin
    {
        // IMGUI line of the given width in GUI pixels: a white texel stretched along the segment and
        // rotated about its start. Sets GUI.color; the caller restores it.
        private void Line2(Vector2 a, Vector2 b, Color c, float width)
        {
            Vector2 d = b - a;
            float length = d.magnitude;
            if (length < 0.5f) return;
            Matrix4x4 saved = GUI.matrix;
            GUI.color = c;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
            GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, length, width), Texture2D.whiteTexture);
            GUI.matrix = saved;
        }

        // A "+" marker with arms of half-length size.
        private void Cross(Vector2 centre, float size, Color c)
        {
            Line2(centre - new Vector2(size, 0f), centre + new Vector2(size, 0f), c, 2f);
            Line2(centre - new Vector2(0f, size), centre + new Vector2(0f, size), c, 2f);
        }

        // Circle outline; the segment count grows with the radius (24 to 96).
        private void Circle2(Vector2 centre, float radius, Color c)
        {
            int segments = Mathf.Clamp((int)(radius / 8f), 24, 96);
            Vector2 prev = centre + new Vector2(radius, 0f);
            for (int i = 1; i <= segments; i++)
            {
                float a = i * 2f * Mathf.PI / segments;
                Vector2 next = centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
                Line2(prev, next, c, 1.5f);
                prev = next;
            }
        }
    }
}
