using System.Windows.Controls;

namespace CampaignEditor.UserControls;

/// <summary>
/// One date range row (from - to) of a DRIListBoxAddButton.
/// </summary>
public partial class DateRangeItem : UserControl
{
	public DateRangeItem()
	{
		InitializeComponent();
	}

	public DateTime? FromDate => dpFromDate.SelectedDate;
	public DateTime? ToDate => dpToDate.SelectedDate;

	public void SetRange(DateTime fromDate, DateTime toDate)
	{
		dpFromDate.SelectedDate = fromDate;
		dpToDate.SelectedDate = toDate;
	}

	/// <summary>
	/// Neither date picker offers these dates.
	/// </summary>
	public void DisableDates(List<DateTime> dates)
	{
		foreach (var date in dates)
		{
			dpFromDate.BlackoutDates.Add(new CalendarDateRange(date));
			dpToDate.BlackoutDates.Add(new CalendarDateRange(date));
		}
	}
}
