/*
 * Holds one cell of a percentage matrix: a column key and name, plus a percentage and a disabled
 * flag that notify bound views when they change.
 */
namespace CampaignEditor.AutoFillV2
{
    public sealed class AutoFillV2MatrixCell : AutoFillV2NotifyObject
    {
        private decimal _percentage;
        private bool _isDisabled;

        public string ColumnKey { get; set; } = string.Empty;
        public string ColumnName { get; set; } = string.Empty;

        public decimal Percentage
        {
            get => _percentage;
            set => _ = SetProperty(ref _percentage, value);
        }

        public bool IsDisabled
        {
            get => _isDisabled;
            set => _ = SetProperty(ref _isDisabled, value);
        }
    }
}
