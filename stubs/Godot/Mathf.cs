// Stand-in for the Godot engine: Mathf, GodotSharp's float/double/int math helpers.
using System;

namespace Godot;

public static partial class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.Tau;
    public const float Epsilon = 1e-06f;

    public static int Abs(int s) => Math.Abs(s);
    public static float Abs(float s) => MathF.Abs(s);
    public static double Abs(double s) => Math.Abs(s);
    public static float Acos(float s) => MathF.Acos(s);
    public static float Asin(float s) => MathF.Asin(s);
    public static double Asin(double s) => Math.Asin(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static double Atan2(double y, double x) => Math.Atan2(y, x);
    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);
    public static float Tan(float s) => MathF.Tan(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static double Sqrt(double s) => Math.Sqrt(s);
    public static float Exp(float s) => MathF.Exp(s);
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static double Pow(double x, double y) => Math.Pow(x, y);
    public static float Floor(float s) => MathF.Floor(s);
    public static double Floor(double s) => Math.Floor(s);
    public static float Ceil(float s) => MathF.Ceiling(s);
    public static float Round(float s) => MathF.Round(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int FloorToInt(double s) => (int)Math.Floor(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s);
    public static int RoundToInt(double s) => (int)Math.Round(s);
    public static int Sign(float s) => s > 0 ? 1 : s < 0 ? -1 : 0;

    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;

    public static float DegToRad(float deg) => deg * (Pi / 180);
    public static float RadToDeg(float rad) => rad * (180 / Pi);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
    public static float InverseLerp(float from, float to, float weight) => (weight - from) / (to - from);

    // The signed shortest turn from one angle to another, in [-Pi, Pi).
    public static float AngleDifference(float from, float to)
    {
        float d = (to - from) % Tau;
        return 2 * d % Tau - d;
    }

    public static float LerpAngle(float from, float to, float weight) => from + AngleDifference(from, to) * weight;

    public static float MoveToward(float from, float to, float delta) =>
        MathF.Abs(to - from) <= delta ? to : from + Sign(to - from) * delta;

    // Hermite 0..1 of weight between the edges from and to.
    public static float SmoothStep(float from, float to, float weight)
    {
        if (IsEqualApprox(from, to))
            return weight < from ? 0 : 1;
        float x = Math.Clamp((weight - from) / (to - from), 0f, 1f);
        return x * x * (3 - 2 * x);
    }

    public static int PosMod(int a, int b)
    {
        int c = a % b;
        return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c;
    }

    public static float PosMod(float a, float b)
    {
        float c = a % b;
        return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c;
    }

    public static float Wrap(float value, float min, float max)
    {
        float range = max - min;
        return IsZeroApprox(range) ? min : value - range * MathF.Floor((value - min) / range);
    }

    public static bool IsEqualApprox(float a, float b) =>
        a == b || MathF.Abs(a - b) < MathF.Max(Epsilon * MathF.Abs(a), Epsilon);
    public static bool IsZeroApprox(float s) => MathF.Abs(s) < Epsilon;
}
