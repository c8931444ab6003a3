// A plain stand-in for the engine's math and material types; not the engine's code.
using System;

namespace UnityEngine;

public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }
}

public record struct Vector3(float x, float y, float z)
{
    public static readonly Vector3 zero = new Vector3(0f, 0f, 0f);
}

public struct Color
{
    public static readonly Color white = new Color { r = 1f, g = 1f, b = 1f, a = 1f };
    public float r;
    public float g;
    public float b;
    public float a;
}

public class Shader
{
}

// No renderer here: a material only names the texture it was loaded from.
public class Material
{
    public string name;
}

public static class Mathf
{
    public static float Clamp(float value, float min, float max)
    {
        return Math.Min(Math.Max(value, min), max);
    }

    public static float Max(float a, float b)
    {
        return Math.Max(a, b);
    }
}
