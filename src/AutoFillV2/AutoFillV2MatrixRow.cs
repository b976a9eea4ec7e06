/*
 * Represents one row of a percentage matrix. The row has a key, a name and an optional group, and
 * its target percentage, selection flag and constraint direction each raise change notifications.
 * It also owns a collection of cells.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace CampaignEditor.AutoFillV2
{
    public sealed class AutoFillV2MatrixRow : AutoFillV2NotifyObject
    {
        private bool _isSelected;
        private AutoFillV2ConstraintDirection _direction;
        private decimal _targetPercentage;

        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? GroupKey { get; set; }
        public string? GroupName { get; set; }

        public decimal TargetPercentage
        {
            get => _targetPercentage;
            set => _ = SetProperty(ref _targetPercentage, value);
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

        public ObservableCollection<AutoFillV2MatrixCell> Cells { get; } = new ObservableCollection<AutoFillV2MatrixCell>();

        /// <summary>
        /// Recomputed on every read by summing the cells' percentages, e.g. cells of 0.25 and 0.5
        /// give 0.75. Nothing in this class raises a change notification for it when a cell
        /// changes.
        /// </summary>
        public decimal RowPercentage => this.Cells.Sum(cell => cell.Percentage);
    }
}
