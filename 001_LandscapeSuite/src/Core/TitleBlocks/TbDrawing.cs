/*
 * Plain data holders for a laid-out title block: lines with a frame flag, words with height and
 * justification, attribute places tied to a TbField, and pictures tied to a TbBrick. TbDrawing
 * gathers the four as lists. None of these types has logic of its own.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.TitleBlocks
{
    // The drawable parts of a laid-out title block: grid lines (Frame marks
    // a frame line), words, attribute places and pictures.
    public sealed class TbLine { public double X1, Y1, X2, Y2; public bool Frame; }
    public sealed class TbWord { public double X, Y, H; public string Text = "", Just = "L"; }
    public sealed class TbAttrPlace { public TbField Field; public double X, Y, H, Width; public string Just = "L"; }
    public sealed class TbPic { public TbBrick Brick; public double X, Y, W, H; public string Kind = ""; }

    /// <summary>
    /// The lists start empty, so a drawing with nothing laid out has no null lists to guard.
    /// </summary>
    public sealed class TbDrawing
    {
        public List<TbLine> Lines = new List<TbLine>();
        public List<TbWord> Words = new List<TbWord>();
        public List<TbAttrPlace> Attrs = new List<TbAttrPlace>();
        public List<TbPic> Pictures = new List<TbPic>();
    }
}
