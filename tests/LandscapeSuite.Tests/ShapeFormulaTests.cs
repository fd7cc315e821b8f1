using System.Collections.Generic;
using LandscapeSuite.Core;
using Xunit;

namespace LandscapeSuite.Tests
{
    public class ShapeFormulaTests
    {
        // A ring counts whole seats in each segment: 4 segments of 2.5 m seat edge hold 4 seats each.
        [Fact]
        public void RingSeatsCountWholeSeatsPerSegment()
        {
            var vars = new Dictionary<string, double> { ["Segments"] = 4, ["SeatEdge"] = 10000 };
            Assert.Equal(16, ShapeFormula.Eval(ShapeFormula.RingSeats.Expr, vars, out _));
            Assert.Equal(16, ShapeFormula.Eval(ShapeFormula.Seats.Expr, vars, out _));
        }
    }
}
