/*
 * Adds date-range rows to a list with horizontal scrolling turned off; each new row gets the
 * disabled dates passed to Initialize, so Initialize should run before the add button is used.
 */
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor.UserControls
{
    public class DRIListBoxAddButton : List
    {
        private List<DateTime> _disabledDates;

        public DRIListBoxAddButton() : base()
        {
            SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        }
        public void Initialize(List<DateTime> disabledDates, object objToAdd)
        {
            base.Initialize(objToAdd);
            _disabledDates = disabledDates;
        }
        protected override void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            DateRangeItem dp = new DateRangeItem();
            dp.DisableDates(_disabledDates);
            // The new row goes in before the current last item, so that item stays at the end;
            // with two items, it lands at index 1.
            base.Items.Insert(base.Items.Count - 1, dp);
            base.ResizeItems(base.Items);
        }
    }
}
