using Xunit;

namespace SimHubXtra.Tests
{
    public class SoFCalculatorTests
    {
        [Fact]
        public void CalculateSoF_FieldOfDifferentRatings_GivesFormulaValue()
        {
            // K = 1600 / ln 2, so exp(-r / K) = 2^(-r / 1600): 1600, 3200 and 4800 give 1/2, 1/4
            // and 1/8, together 7/8. SoF = K * ln(3 / (7/8)) = 1600 * log2(24/7)
            // = 1600 * (3 + log2 3 - log2 7) = 1600 * 1.7776076 = 2844.17.
            double sof = SoFCalculator.CalculateSoF(new[] { 1600, 3200, 4800 });

            Assert.Equal(2844.17, sof, 2);
        }

        [Fact]
        public void CalculateSoF_LeavesOutRatingsOfZeroOrLess()
        {
            double sof = SoFCalculator.CalculateSoF(new[] { 1600, 0, 3200, -500, 4800 });

            Assert.Equal(2844.17, sof, 2);
        }

        [Theory]
        [InlineData(0, -1200)]
        // Counted, but its exp term underflows to 0.
        [InlineData(int.MaxValue)]
        public void CalculateSoF_NoUsableRating_GivesZero(params int[] ratings)
        {
            Assert.Equal(0.0, SoFCalculator.CalculateSoF(ratings));
        }
    }
}
