/*
 * Plain mutable integer bounds. Width and Height are stored, not derived from the edges.
 */
namespace App
{
    internal sealed class Rectangle
    {
        public int Left;

        public int Top;

        public int Right;

        public int Bottom;

        public int Width;

        public int Height;
    }
}
