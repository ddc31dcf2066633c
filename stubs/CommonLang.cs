// Stand-in for the zone engine's common library (CommonLang): the math and map helpers the quest scripts call.
namespace CommonLang
{
    public static class CMath
    {
        public static float getDistance(float x1, float y1, float x2, float y2)
        {
            return MathF.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        }

        public static bool intersectRound(float x1, float y1, float r1, float x2, float y2, float r2)
        {
            return getDistance(x1, y1, x2, y2) <= r1 + r2;
        }
    }
}

namespace CommonLang.Vector
{
    public class Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public static class MathVector
    {
        // Direction is in radians.
        public static void movePolar(Vector2 pos, float direction, float distance)
        {
            pos.X += MathF.Cos(direction) * distance;
            pos.Y += MathF.Sin(direction) * distance;
        }
    }
}

namespace CommonLang.Util
{
    public class HashMap<K, V> : Dictionary<K, V>
    {
        public V Get(K key)
        {
            return this.GetValueOrDefault(key);
        }
    }
}
