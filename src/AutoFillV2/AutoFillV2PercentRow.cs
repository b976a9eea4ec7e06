/*
 * Represents one selectable percentage row with a key, a name and an optional group. Its
 * percentage, selection, constraint direction and locked-zero flag notify bound views when they
 * change.
 */
namespace CampaignEditor.AutoFillV2
{
    public sealed class AutoFillV2PercentRow : AutoFillV2NotifyObject
    {
        private decimal _percentage;
        private bool _isSelected;
        private AutoFillV2ConstraintDirection _direction;
        private bool _isLockedZero;

        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? GroupKey { get; set; }
        public string? GroupName { get; set; }

        public decimal Percentage
        {
            get => _percentage;
            // The setter discards SetProperty's result, so only the PropertyChanged event shows
            // whether the value actually changed.
            set => _ = SetProperty(ref _percentage, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => _ = SetProperty(ref _isSelected, value);
        }

        public AutoFillV2ConstraintDirection Direction
        {
            get => _direction;
            set => _ = SetProperty(ref _direction, value);
        }

        public bool IsLockedZero
        {
            get => _isLockedZero;
            set => _ = SetProperty(ref _isLockedZero, value);
        }
    }
}
