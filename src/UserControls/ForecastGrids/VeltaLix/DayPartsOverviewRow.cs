/*
 * Holds one row of values for a single named day part: a name plus sixteen decimal properties that
 * callers set and read, with no computation or validation of its own.
 */
namespace CampaignEditor.UserControls.ForecastGrids.VeltaLix {
    internal class DayPartsOverviewRow { //Grid details
        #region Properties

        /// <summary>
        /// Stays null until a caller assigns it, because the auto-property has no initializer.
        /// </summary>
        public string DayPartName { get; set; }
        /// <summary>
        /// Each decimal property starts at zero and accepts any value, including negatives, since
        /// nothing here checks it or derives it from the others.
        /// </summary>
        public decimal GRP1 { get; set; }
        public decimal GRP1P { get; set; }
        public decimal GRP2 { get; set; }
        public decimal GRP2P { get; set; }
        public decimal GRP3 { get; set; }
        public decimal GRP3P { get; set; }
        public decimal GRPSale { get; set; }
        public decimal GRPSaleP { get; set; }
        public decimal GRPP1 { get; set; }
        public decimal GRPP2 { get; set; }
        public decimal GRPP3 { get; set; }
        public decimal GRPPSale { get; set; }
        public decimal INS { get; set; }
        public decimal INSP { get; set; }
        public decimal Budget { get; set; }
        public decimal BudgetP { get; set; }

        #endregion
    }
}
