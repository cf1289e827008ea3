using System.Collections.Generic;
using System.Windows.Media;

namespace SimHubXtra
{
    /// <summary>
    /// The plug-in's settings, saved by SimHub as JSON under the key "GeneralSettings". A new
    /// instance holds the defaults of a first start.
    /// </summary>
    public class XtraSettings
    {
        // Each default is one of the named Colors, so the panel's pickers can select it.
        public Color ThemeColor { get; set; } = Colors.DodgerBlue;
        public Color TractionControlGainColor { get; set; } = Colors.Yellow;
        public Color TractionControlSlipColor { get; set; } = Colors.Orange;
        public Color TractionControlCutColor { get; set; } = Colors.Red;
        public Color ABSColor { get; set; } = Colors.Gold;
        public Color DRSColor { get; set; } = Colors.LimeGreen;

        public bool CarNumbersVisible { get; set; } = true;
        public bool CarImagesVisible { get; set; } = true;
        public bool TiresVisible { get; set; } = true;
        public bool RatingsVisible { get; set; } = true;
        public bool DriverNamesVisible { get; set; } = true;
        public bool DeltaGapVisible { get; set; } = true;
        public bool BestLapVisible { get; set; } = true;
        public bool LastLapVisible { get; set; } = true;
        public bool SectorTimesVisible { get; set; } = true;
        public bool PitInfoVisible { get; set; } = true;
        public bool ClubnameVisible { get; set; } = true;
        public bool LapNumberVisible { get; set; } = true;
        public bool MulticlassVisible { get; set; } = true;
        public bool MapVisible { get; set; } = true;

        // Distinct columns 1 to 12 in the order of the panel; a field's box offers only the
        // columns that no other field holds.
        public int CarNumbersColumn { get; set; } = 1;
        public int CarImagesColumn { get; set; } = 2;
        public int TiresColumn { get; set; } = 3;
        public int RatingsColumn { get; set; } = 4;
        public int DriverNamesColumn { get; set; } = 5;
        public int DeltaGapColumn { get; set; } = 6;
        public int BestLapColumn { get; set; } = 7;
        public int LastLapColumn { get; set; } = 8;
        public int SectorTimesColumn { get; set; } = 9;
        public int PitInfoColumn { get; set; } = 10;
        public int ClubnameColumn { get; set; } = 11;
        public int LapNumberColumn { get; set; } = 12;

        /// <summary>
        /// Class -&gt; SoF of the last session-info update.
        /// </summary>
        public Dictionary<string, double> ClassSoFValues { get; set; } = new Dictionary<string, double>();
    }
}
