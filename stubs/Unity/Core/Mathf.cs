// Stand-in for UnityEngine.Mathf and UnityEngine.Random (seedable, deterministic).
using System;

namespace UnityEngine
{
    public static partial class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;

        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }

    public static partial class Random
    {
        /// <summary>
        /// Starts from seed 0, so every run repeats the same sequence unless InitState is called;
        /// Unity picks a varying seed at startup.
        /// </summary>
        static System.Random rng = new System.Random(0);

        public static void InitState(int seed)
        {
            rng = new System.Random(seed);
        }

        /// <summary>
        /// NextDouble never returns 1, so value and the float Range never reach their maximum here;
        /// Unity includes the maximum in both.
        /// </summary>
        public static float value => (float)rng.NextDouble();

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
        }

        // Maximum exclusive; an empty or reversed range returns min like the engine does.
        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
        }
    }
}
