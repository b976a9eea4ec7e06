using System.Globalization;
using System.Windows.Controls;
using System.Windows.Input;

namespace CampaignEditor.UserControls;

/// <summary>
/// Interaction logic for DPCPPValueItem.xaml
/// </summary>
public partial class DPCPPValueItem
{
	public bool modified;
	public DPCPPValueItem()
	{
		InitializeComponent();
		DataContext = this;
	}
	
	/// <summary>
	/// Returns "empty" for a row with no times, no days and no CPP that parses.
	/// Returns "" when valid and a message otherwise.
	/// </summary>
	public string? CheckValidity()
	{
		return CheckFields();
	}
	public string GetSTime()
	{
		return ttbFrom.GetTimeRepresentative();
	}
	public string GetETime()
	{
		return ttbTo.GetTimeRepresentative();
	}
	public string GetDays()
	{
		return tbDays.Text.Trim();
	}

	public override string ToString()
	{
		return "Time: " + GetSTime() + " - " + GetETime() + " Days: " + GetDays();
	}

	private string? CheckFields()
	{
		// empty data -> control will not be saved
		if ((ttbFrom.IsEmpty() && ttbTo.IsEmpty() && tbDays.Text.Trim() == "") && !double.TryParse(tbCpp.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out double cpp))
			return "empty";

		// invalid time values
		if (!ttbFrom.IsValid() || !ttbTo.IsValid())
			return "Invalid values for Day Parts for CPP Values";

		// if start time is bigger than end time
		if (ttbFrom > ttbTo)
			return "Invalid values for Day Parts for CPP Values";

		// text in TextBox not a valid double -> it should have been a valid double, cause allowing only numbers and ','
		if (!double.TryParse(tbCpp.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
			return "Invalid value for DP CPP Value";

		// text in TextBox not a valid integer
		if (!int.TryParse(tbDays.Text.Trim(), out _))
			return "Invalid value for DP CPP Value Days";
		
		if (!CheckDaysIntFormat(tbDays.Text.Trim()))
			return "Invalid value for DP CPP Value Days";

		return "";
	}
	private bool CheckDaysIntFormat(string number)
	{
		// The index is the digit. Each weekday 1 to 7 may appear once, and 0, 8 and 9 never; "135"
		// passes, while "113" fails on the second 1.
		int[] charCount = { 0, 1, 1, 1, 1, 1, 1, 1, 0, 0 };
		foreach (char c in number)
			charCount[int.Parse(c.ToString())]--;
		foreach (int num in charCount)
			if (num < 0) return false;
		return true;
	}
	private void tb_GotFocus(object sender, System.Windows.RoutedEventArgs e)
	{
		(sender as TextBox)!.SelectAll();
	}

	private void tb_GotMouseCapture(object sender, MouseEventArgs e)
	{
		(sender as TextBox)!.SelectAll();
	}

    /// <summary>
    /// Parent must be a Panel, since the row removes itself from it.
    /// </summary>
    private void btnDelete_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ((Panel)Parent).Children.Remove(this);
    }

	private void tb_TextChanged(object sender, TextChangedEventArgs e)
	{
		modified = true;
	}

	private void tbNum1To7_PreviewTextInput(object sender, TextCompositionEventArgs e)
	{
		// Blocks typed characters other than the digits 1 to 7, matching the weekday numbering
		// that CheckDaysIntFormat checks.
		if (!char.IsDigit(e.Text, 0) || e.Text == "0" || e.Text == "8" || e.Text == "9")
			e.Handled = true;
	}

	private void tb_LostFocus(object sender, System.Windows.RoutedEventArgs e)
	{
		if (sender is TextBox textBox)
			textBox.Text = textBox.Text.PadLeft(2, '0');
	}
}
