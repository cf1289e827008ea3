using System;
using System.Collections.Generic;

namespace SimHubXtra
{
    /// <summary>
    /// Calculates iRacing Strength of Field (SoF) from driver iRatings
    /// Formula: IR = K * ln(N / Σ(exp(-iRating / K)))
    /// where K = 1600 / ln(2)
    /// </summary>
    public static class SoFCalculator
    {
        /// <summary>
        /// Each 1600-rating gap halves a driver's exp term; K is about 2308.
        /// </summary>
        private static readonly double K = 1600.0 / Math.Log(2.0);

        /// <summary>
        /// Calculates the Strength of Field in iRating from a list of driver iRatings
        /// </summary>
        /// <param name="iRatings">Enumerable of driver iRatings (must be > 0 to count)</param>
        /// <returns>Strength of Field in iRating</returns>
        public static double CalculateSoF(IEnumerable<int> iRatings)
        {
            double sumExp = 0.0;
            int count = 0;

            foreach (int rating in iRatings)
            {
                if (rating > 0)
                {
                    // Calculate exp(-rating / K) and add to sum
                    double expValue = Math.Exp(-rating / K);
                    sumExp += expValue;
                    count++;
                }
            }

            // Empty input gives 0. sumExp can also underflow to 0 for very large ratings, which
            // would make the log infinite.
            if (count == 0 || sumExp <= 0.0)
                return 0.0;

            // IR = K * ln(N / Σ(exp(-iRating / K)))
            double ir = K * Math.Log(count / sumExp);
            // Equal ratings return that rating, e.g. two drivers at 2000 give 2000.
            return ir;
        }
    }
}
