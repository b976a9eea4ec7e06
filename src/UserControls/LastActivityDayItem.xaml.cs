using System.Windows.Controls;
using System.Windows;
using CampaignEditor.Helpers;

namespace CampaignEditor.UserControls;

/// <summary>
/// Interaction logic for LastActivityDayItem.xaml
/// </summary>
public partial class LastActivityDayItem : System.Windows.Controls.UserControl
{
	private DateTime lastActivityDate;
	public LastActivityDayItem()
	{
		InitializeComponent();
	}

	/// <summary>
	/// The picker shows only this month. day is the day of the month and must exist in that month,
	/// or DateTime throws.
	/// </summary>
	public void SetDate(int year, int month, int day)
	{
		dpLastDay.DisplayDateStart = new DateTime(year, month, 1);
		dpLastDay.DisplayDateEnd = new DateTime(year, month, DateTime.DaysInMonth(year, month));

		// Stored before setting the picker, so the change handler sees no difference and
		// UpdatedDate is not raised.
		lastActivityDate = new DateTime(year, month, day);
		dpLastDay.SelectedDate = lastActivityDate;                  //only inside to not fire it unnecessarily
	}

	public event EventHandler<CheckDateEventArgs> UpdatedDate;
	public event EventHandler DeletedItem;
	private void btnDelete_Click(object sender, RoutedEventArgs e)
	{
		DeletedItem?.Invoke(this, EventArgs.Empty);
	}

    private void dpLastDay_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the picker or reselecting the stored date raises nothing.
        if (dpLastDay.SelectedDate != lastActivityDate && dpLastDay.SelectedDate != null)
        {
			lastActivityDate = (DateTime)dpLastDay.SelectedDate;

            UpdatedDate?.Invoke(this, new CheckDateEventArgs(DateOnly.FromDateTime(lastActivityDate)));
            
        }

    }
}
