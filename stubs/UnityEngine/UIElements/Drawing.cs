// Stand-in for the Unity engine (UI Toolkit): vector drawing. Paths are built and kept; nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unlike the engine, which tessellates arcs when it renders, this stub stores each arc as a
    /// fixed polyline with steps of at most π/16, so a 90° arc gives 8 segments and 9 points.
    /// </summary>
    public enum ArcDirection { Clockwise, CounterClockwise }

    public struct Angle
    {
        private readonly float _degrees;
        public Angle(float value) { _degrees = value; }
        internal float ToRadians() => _degrees * (float)Math.PI / 180f;
        public static implicit operator Angle(float value) => new Angle(value);
    }

    public sealed class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) { visualElement = element; painter2D = new Painter2D(); }
        internal VisualElement visualElement { get; }
        public Painter2D painter2D { get; }
    }

    /// <summary>
    /// Builds paths as points (arcs as segments). Stroke keeps the finished path with the colour and
    /// width in use; there is no renderer to draw them.
    /// </summary>
    public sealed class Painter2D
    {
        private List<Vector2> _subpath;
        private readonly List<List<Vector2>> _path = new List<List<Vector2>>();
        internal readonly List<(List<Vector2> points, Color color, float width)> Strokes = new List<(List<Vector2>, Color, float)>();

        public Color strokeColor { get; set; } = Color.black;
        public float lineWidth { get; set; } = 1f;

        public void BeginPath() { _path.Clear(); _subpath = null; }

        public void MoveTo(Vector2 pos) { _subpath = new List<Vector2> { pos }; _path.Add(_subpath); }

        public void LineTo(Vector2 pos)
        {
            if (_subpath == null) MoveTo(pos); else _subpath.Add(pos);
        }

        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise)
        {
            float a0 = startAngle.ToRadians(), a1 = endAngle.ToRadians();
            float sweep = a1 - a0;
            if (direction == ArcDirection.Clockwise && sweep < 0) sweep += 2f * (float)Math.PI;
            if (direction == ArcDirection.CounterClockwise && sweep > 0) sweep -= 2f * (float)Math.PI;
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 16)));
            for (int i = 0; i <= steps; i++)
            {
                float a = a0 + sweep * i / steps;
                LineTo(new Vector2(center.x + radius * (float)Math.Cos(a), center.y + radius * (float)Math.Sin(a)));
            }
        }

        public void Stroke()
        {
            foreach (var sub in _path) if (sub.Count > 1) Strokes.Add((new List<Vector2>(sub), strokeColor, lineWidth));
        }
    }
}
