using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.TitleBlocks;

/// <summary>One piece of a folded frame: its extent (X0..X1, Y0..Y1), where it is laid (Px/Py),
/// whether its start or end is cut, and its column.</summary>
public sealed class TbPiece
{
    public double X0, Y0, X1, Y1, Px, Py;
    public bool CutStart, CutEnd;
    public int Col;
    public double W(double s) => (X1 - X0) * s;
    public double H(double s) => (Y1 - Y0) * s;
    /// <summary>
    /// The 1e-6 slack lets a point on a shared edge fall inside both pieces. PieceOf then returns
    /// the earlier one in the list.
    /// </summary>
    public bool Holds(double x, double y) => x >= X0 - 1e-6 && x <= X1 + 1e-6 && y >= Y0 - 1e-6 && y <= Y1 + 1e-6;
}

/// <summary>The folded frame laid and set.</summary>
public sealed class TbFolded
{
    public List<TbPiece> Pieces = new List<TbPiece>();
    /// <summary>
    /// W and H multiply the piece's extent by this scale to give its laid size.
    /// </summary>
    public double Scale = 2;
    public bool Wide;
    public double Hidden;         // what no piece took
    public int Columns = 1;
    public bool Two => Columns > 1;
    public string At = "";
    public List<string> Folded = new List<string>(); // which edges the user folds
    // the extent, laid out
    public double Right => Pieces.Count == 0 ? 0 : Pieces.Max(p => p.Px + p.W(Scale));
    public double Bottom => Pieces.Count == 0 ? 0 : Pieces.Max(p => p.Py + p.H(Scale));
    public double Left => Pieces.Count == 0 ? 0 : Pieces.Min(p => p.Px);
    public double Top => Pieces.Count == 0 ? 0 : Pieces.Min(p => p.Py);
    public TbPiece PieceOf(double x, double y) => Pieces.FirstOrDefault(p => p.Holds(x, y));
}
