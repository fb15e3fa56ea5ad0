/*
 * Pins the numbers of ChainMath's pure rules at the edges of each branch. Each theory passes its
 * row straight to one function, so a changed constant or comparison fails a single row. Float
 * results are compared to four decimals.
 */
using Xunit;

namespace ChainGang.Tests
{
    /// The branches of the rules that the pull, the clothesline and the drawing rest on.
    public class ChainMathTests
    {
        /// <summary>
        /// The rows agree with a stiffness term of 36 for 2 m of excess at strength 1, plus 5 per
        /// m/s of separation: 36 + 5 × 10 = 86. At strength 2 the stiffness term is 72, halved to
        /// 36, and the 0.1 floor gives 3.6.
        /// </summary>
        [Theory]
        [InlineData(0f, 0f, 1f, 0f)]      // no stretch
        [InlineData(2f, -70f, 1f, 0f)]    // already closing at 70 m/s
        [InlineData(2f, 10f, 1f, 86f)]    // stiffness plus damping while separating
        [InlineData(2f, -2f, 2f, 36f)]    // closing at 2 m/s halves the stiffness term
        [InlineData(2f, -10f, 1f, 3.6f)]  // closing fast leaves the 0.1 floor
        [InlineData(20f, 0f, 1f, 150f)]   // capped
        public void SpringAcceleration(float excess, float separatingSpeed, float strength, float expected)
        {
            Assert.Equal(expected, ChainMath.SpringAcceleration(excess, separatingSpeed, strength), 4);
        }

        /// <summary>
        /// The rule is 2.5 m/s per meter of excess: 4 m gives 10. At 20 m it would give 50, which
        /// is held to 30.
        /// </summary>
        [Theory]
        [InlineData(0f, 0f)]
        [InlineData(4f, 10f)]
        [InlineData(20f, 30f)]
        public void GroundDragSpeed(float excess, float expected)
        {
            Assert.Equal(expected, ChainMath.GroundDragSpeed(excess, 1f), 4);
        }

        /// <summary>
        /// There is no step at 8 m of excess. At 10 m the step depends on the frame time: 0.9 m
        /// over one 0.02 s step, 1 m over a whole second.
        /// </summary>
        [Theory]
        [InlineData(8f, 1f, 0f)]
        [InlineData(10f, 1f, 1f)]
        [InlineData(10f, 0.02f, 0.9f)]
        public void HardPullStep(float excess, float deltaTime, float expected)
        {
            Assert.Equal(expected, ChainMath.HardPullStep(excess, deltaTime), 4);
        }

        /// <summary>
        /// With a 0.02 s step, the teleport edge lies between 3.9 and 4.1 m moved.
        /// </summary>
        [Theory]
        [InlineData(4.1f, true)]
        [InlineData(3.9f, false)]
        public void IsTeleport(float moved, bool expected)
        {
            Assert.Equal(expected, ChainMath.IsTeleport(moved, 0.02f));
        }

        /// <summary>
        /// A level pull needs more than 5 m of excess to lift a body. A pull pointing well upward
        /// needs only more than 2 m: a direction of 0.7 qualifies, 0.5 does not.
        /// </summary>
        [Theory]
        [InlineData(5.1f, 0f, true)]
        [InlineData(5f, 0.5f, false)]
        [InlineData(2.1f, 0.7f, true)]
        [InlineData(2f, 0.9f, false)]
        public void ShouldLiftOff(float excess, float directionY, bool expected)
        {
            Assert.Equal(expected, ChainMath.ShouldLiftOff(excess, directionY));
        }

        [Theory]
        [InlineData(8.5f, true)]
        [InlineData(8.3f, false)]
        public void IsTaut(float distance, bool expected)
        {
            Assert.Equal(expected, ChainMath.IsTaut(distance, 14f));
        }

        /// <summary>
        /// Tension is distance over length, held to 1, and a zero length counts as fully taut.
        /// </summary>
        [Theory]
        [InlineData(7f, 14f, 0.5f)]
        [InlineData(20f, 14f, 1f)]
        [InlineData(5f, 0f, 1f)]
        public void Tension(float distance, float length, float expected)
        {
            Assert.Equal(expected, ChainMath.Tension(distance, length), 4);
        }

        /// <summary>
        /// The numbers fit half of √(14² − d²): √(196 − 70.56) = 11.2, halved to 5.6.
        /// </summary>
        [Theory]
        [InlineData(14f, 0f)]
        [InlineData(8.4f, 5.6f)]
        public void Sag(float distance, float expected)
        {
            Assert.Equal(expected, ChainMath.Sag(distance, 14f), 4);
        }

        /// <summary>
        /// 4 × 4 × 0.25 × 0.75 = 3, the depth a quarter of the way along a curve that is 4 m deep
        /// at its middle.
        /// </summary>
        [Fact]
        public void SagAt()
        {
            Assert.Equal(3f, ChainMath.SagAt(4f, 0.25f), 4);
        }
    }
}
