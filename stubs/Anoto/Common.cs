// Stand-in for the pen service's COM interop types (Anoto.Common): the size of a page.
namespace Anoto.Common
{
    public class Bounds
    {
        public Bounds(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float Width { get; private set; }
        public float Height { get; private set; }
    }
}
