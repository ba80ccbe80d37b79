// Stand-in for the Godot 4 engine (GodotSharp), which cannot run without its engine here.
// Only the members the mod and the host example call; no renderer: canvas draw calls are recorded
// as readable lines in CanvasItem.DrawCalls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Godot
{
    public class GodotObject
    {
        private bool _freed;
        /// <summary>
        /// Unlike Godot, Free only sets a flag here: the node stays in its parent's list and its
        /// children are not freed.
        /// </summary>
        public void Free() => _freed = true;
        public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance._freed;
    }

    public class Node : GodotObject
    {
        public string Name { get; set; } = "";
        public Node Parent { get; private set; }
        private readonly List<Node> _children = new List<Node>();

        /// <summary>
        /// Unlike Godot, a node that already has a parent is added anyway, and a duplicate sibling
        /// name is kept rather than made unique.
        /// </summary>
        public void AddChild(Node node) { _children.Add(node); node.Parent = this; }
        public void RemoveChild(Node node) { _children.Remove(node); node.Parent = null; }

        public T GetNodeOrNull<T>(string path) where T : class
        {
            Node node = this;
            // Only relative names split on '/' are handled; Godot's "..", absolute and %unique
            // path forms are not understood here.
            foreach (var part in path.Split('/')) node = node?._children.Find(c => c.Name == part);
            return node as T;
        }

        public virtual void _Process(double delta) { }
    }

    public class Node3D : Node
    {
        public Vector3 Position { get; set; }
        /// <summary>
        /// Only adds up parent positions, where Godot composes whole transforms, rotation and scale
        /// included.
        /// </summary>
        public Vector3 GlobalPosition => Parent is Node3D p ? p.GlobalPosition + Position : Position;
    }

    public class CanvasItem : Node
    {
        public readonly List<string> DrawCalls = new List<string>();
        public int RedrawRequests { get; private set; }

        /// <summary>
        /// Only counts the requests; unlike Godot, no _Draw call follows.
        /// </summary>
        public void QueueRedraw() => RedrawRequests++;
        public virtual void _Draw() { }

        public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f) =>
            DrawCalls.Add($"rect {rect} {color}" + (filled ? "" : $" outline {F(width)}"));

        public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f) =>
            DrawCalls.Add($"circle {position} r={F(radius)} {color}" + (filled ? "" : $" outline {F(width)}"));

        public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left,
                               float width = -1f, int fontSize = 16, Color? modulate = null) =>
            DrawCalls.Add($"string \"{text}\" {pos} size={fontSize} {modulate ?? new Color(1f, 1f, 1f, 1f)}");

        internal static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public class Font { }

    public enum HorizontalAlignment { Left }

    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public static Vector2 Zero => new Vector2(0f, 0f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 a, float s) => new Vector2(a.X * s, a.Y * s);
        public Vector2 Lerp(Vector2 to, float weight) => new Vector2(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight));
        public float LengthSquared() => X * X + Y * Y;
        public Vector2 Normalized()
        {
            float len = MathF.Sqrt(LengthSquared());
            return len == 0f ? this : new Vector2(X / len, Y / len);
        }
        public override string ToString() => $"({CanvasItem.F(X)}, {CanvasItem.F(Y)})";
    }

    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    public struct Rect2
    {
        public Vector2 Position, Size;
        public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
        public Rect2 Grow(float by) => new Rect2(Position - new Vector2(by, by), Size + new Vector2(by * 2f, by * 2f));
        public override string ToString() => $"{Position} {Size}";
    }

    public struct Color
    {
        public float R, G, B, A;
        public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
        public Color Lightened(float amount) =>
            new Color(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);
        public override string ToString() =>
            $"rgba({CanvasItem.F(R)}, {CanvasItem.F(G)}, {CanvasItem.F(B)}, {CanvasItem.F(A)})";
    }

    public static class Mathf
    {
        public static float Abs(float s) => Math.Abs(s);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Sin(float s) => MathF.Sin(s);
    }

    public static class GD
    {
        public static float Randf() => Random.Shared.NextSingle();
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
    }
}
