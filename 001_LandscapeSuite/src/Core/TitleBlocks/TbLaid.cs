using System.Collections.Generic;

namespace LandscapeSuite.Core.TitleBlocks
{
    // One brick and where it was placed.
    public sealed class TbPlaced
    {
        public TbBrick Brick;
        /// <summary>
        /// Given as the lower-left corner and the size, so the top edge is Y + H.
        /// </summary>
        public double X, Y, W, H;                 // centimetres, model plane, bottom-left
    }

    // The decision produced: what was placed, in what order, on which frame,
    // and what was left out and why.
    public sealed class TbLaid
    {
        public double PaperW, PaperH;             // the fixed frame this was laid into
        public string Paper = "";
        public List<TbPlaced> Bricks = new List<TbPlaced>();
        public int Columns = 1;
        public double[] Frame;                    // the workspace it had to fit
        public double[] DrawingArea;              // the space beside that is the drawing's
        public List<string> Notes = new List<string>();
        /// <summary>
        /// When set, the lettering can shrink to keep each brick in place.
        /// </summary>
        public bool Compact;                      // lettering scales; position wins over legibility
        public bool ByHand;                       // kept where the designer put them

        public TbPlaced Of(string brickId)
        {
            foreach (var p in Bricks)
                if (p.Brick != null && p.Brick.Id == brickId) return p;
            return null;
        }
    }
}
