// Plain stand-in for Sony's PSM runtime API (Sce.PlayStation.Core): only the types and members that
// TuffyPC and the stand-in game call. There is no renderer, audio or pad behind it; a frame is a
// call of SwapBuffers, which hands over to the platform layer in Platform.cs.
using System.Globalization;

namespace Sce.PlayStation.Core
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public static Vector2 Zero => default;
        public float Length() => MathF.Sqrt(X * X + Y * Y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 a, float k) => new(a.X * k, a.Y * k);
        public bool Equals(Vector2 o) => X == o.X && Y == o.Y;
        public override bool Equals(object? o) => o is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##},{1:0.##})", X, Y);
    }

    public struct Vector4
    {
        public float X, Y, Z, W;
        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }
}

namespace Sce.PlayStation.Core.Graphics
{
    public sealed class GraphicsContext : IDisposable
    {
        /// <summary>Ends the frame: the platform advances it and runs its hooks.</summary>
        public void SwapBuffers() => PsmPc.Platform.EndFrame();
        public void Dispose() { }
    }
}

namespace Sce.PlayStation.Core.Input
{
    [Flags]
    public enum GamePadButtons
    {
        Left = 1, Up = 2, Right = 4, Down = 8, Square = 16, Cross = 32, Circle = 64, Triangle = 128,
        L = 256, R = 512, Start = 1024, Select = 2048,
    }

    public struct GamePadData
    {
        public GamePadButtons Buttons, ButtonsDown, ButtonsUp;
    }

    /// <summary>The pad as the game sees it: here only the buttons that a --script presses.</summary>
    public static class GamePad
    {
        private static GamePadButtons held, previous;

        public static GamePadData GetData(int index) =>
            new() { Buttons = held, ButtonsDown = held & ~previous, ButtonsUp = previous & ~held };

        /// <summary>The buttons held during the next frame.</summary>
        internal static void Set(GamePadButtons buttons)
        {
            previous = held;
            held = buttons;
        }
    }
}
