/*
 * Plain data for one view event: its kind, scene and slot defaulting to −1, frames, coordinates,
 * tile and At.
 */
namespace Bretaheim.Data
{
    public class ViewEvent
    {
        public ViewEventKind Kind;
        public int Scene = -1;
        public int Slot = -1;

        public int Frames;
        public int X;
        public int Y;
        public int FromX;
        public int FromY;

        public int Tile;

        public int At;
    }
}
