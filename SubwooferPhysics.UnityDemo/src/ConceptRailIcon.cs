/*
 * Draws a small stroked outline icon in a 24-unit box with Painter2D each time the element
 * repaints, with the kind string choosing the drawing.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
public sealed class ConceptRailIcon : VisualElement
{
    public ConceptRailIcon(string kind)
    {
        AddToClassList("concept-rail-icon");
        // kind is captured by the callback, so each element keeps the icon chosen at construction.
        generateVisualContent += context =>
        {
            var p = context.painter2D;
            p.lineWidth = 1.5f;
            p.strokeColor = new Color(.55f, .86f, .94f);
            switch (kind)
            {
                case "Design":
                    Line(p, new Vector2(12, 2), new Vector2(21, 7), new Vector2(21, 17), new Vector2(12, 22), new Vector2(3, 17), new Vector2(3, 7), new Vector2(12, 2));
                    Line(p, new Vector2(3, 7), new Vector2(12, 12), new Vector2(21, 7));
                    Line(p, new Vector2(12, 12), new Vector2(12, 22));
                    break;
                case "Build":
                    Line(p, new Vector2(15, 2), new Vector2(11, 3), new Vector2(9, 7), new Vector2(10, 10), new Vector2(3, 17), new Vector2(3, 20), new Vector2(6, 21), new Vector2(14, 13), new Vector2(18, 13), new Vector2(21, 10), new Vector2(22, 6), new Vector2(17, 9), new Vector2(14, 6), new Vector2(15, 2));
                    break;
                default:
                    // Any kind other than "Design" or "Build" gets a circle with a hooked line and
                    // a short stroke below it.
                    p.BeginPath(); p.Arc(new Vector2(12, 12), 9, 0, 360, ArcDirection.Clockwise); p.Stroke();
                    Line(p, new Vector2(9, 8), new Vector2(11, 6), new Vector2(15, 7), new Vector2(16, 10), new Vector2(12, 13), new Vector2(12, 15));
                    Line(p, new Vector2(12, 17), new Vector2(12, 18));
                    break;
            }
        };
    }
    /// <summary>
    /// Strokes one open path through the points in order. A closed outline needs its first point
    /// repeated at the end, as the callers do. At least one point is required.
    /// </summary>
    static void Line(Painter2D p, params Vector2[] points)
    {
        p.BeginPath(); p.MoveTo(points[0]); for (var i = 1; i < points.Length; i++) p.LineTo(points[i]); p.Stroke();
    }
}
}
