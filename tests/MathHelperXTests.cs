using System.Windows;
using Components;
using Xunit;

namespace Bralator.Tests
{
    public class MathHelperXTests
    {
        // The angle measurement is the turn from the second vector to the first.
        [Fact]
        public void GetAngleMeasuresTheTurnBetweenTwoVectors()
        {
            Point origin = new Point(0, 0);
            Assert.Equal(90.0, MathHelperX.GetAngle(origin, new Point(0, 5), origin, new Point(3, 0), true));
            Assert.Equal(-1.5708, MathHelperX.GetAngle(origin, new Point(3, 0), origin, new Point(0, 5), false));
        }
    }
}
