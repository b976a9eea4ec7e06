/*
 * Holds one exchange-rate row: a start date and a EUR value. Initialize fills both fields while
 * _isInitializing is set, so the change handlers skip it and loading neither sets modified nor
 * raises DateChanged. Later user edits set modified, and date edits also raise DateChanged. The
 * delete button only raises DeleteClicked, so the owner handles removal.
 */
using System.Windows.Controls;
using System.Windows;
using System.Globalization;
using CampaignEditor.Shared;

namespace CampaignEditor.UserControls;

/// <summary>
/// Interaction logic for ExchangeRateItem.xaml
/// </summary>
public partial class ExchangeRateItem : System.Windows.Controls.UserControl
{
	private bool _isInitializing;
	public bool modified;
	
	public ExchangeRateItem()
	{
		InitializeComponent();
	}

	public DateTime? FromDate => dpFromDate.SelectedDate;
	public string EurText => tbEur.Text.Trim();

	public void Initialize(DateTime? fromDate = null, decimal? eurValue = null)
	{
		_isInitializing = true;

		dpFromDate.SelectedDate = fromDate;
		// The value is written with four decimals and a period separator, so 117.2 becomes
		// "117.2000"; null leaves the box empty.
		tbEur.Text = eurValue.HasValue
			? eurValue.Value.ToString("0.0000", CultureInfo.InvariantCulture)
			: string.Empty;
		tbEur.FormatText();

		modified = false;
		_isInitializing = false;
	}

	public bool HasAnyValue()
	{
		return !string.IsNullOrWhiteSpace(EurText);
	}

	public event EventHandler? DeleteClicked;
	public event EventHandler? DateChanged;

	private void btnDelete_Click(object sender, RoutedEventArgs e)
	{
		DeleteClicked?.Invoke(this, EventArgs.Empty);
	}

	private void tb_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
	{
		if (_isInitializing) return;
		modified = true;
	}

	private void dpFromDate_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
	{
		if (_isInitializing) return;
		modified = true;
		DateChanged?.Invoke(this, EventArgs.Empty);
	}
}
