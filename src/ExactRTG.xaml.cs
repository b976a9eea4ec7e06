/*
 * Shows a window that asks for one decimal RTG value and which of four RTG checkboxes it applies
 * to. The caller calls Initialize, shows the window, and after it closes reads changed, newValue
 * and attributesToSet. Enter triggers save and Escape triggers cancel.
 */
using CampaignEditor.Shared;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CampaignEditor
{
	/// <summary>
	/// Interaction logic for ExactRTG.xaml
	/// </summary>
	public partial class ExactRTG : Window
	{
		public ExactRTG()
		{
			this.InitializeComponent();
		}



		public void Initialize(string message, decimal? current = null)
		{
			this.lblMessage.Content = message;

			if (current != null)
			{
				this.tbRTG.Text = current.ToString();
			}
			tbRTG.Focus();
			tbRTG.SelectAll();
		}

		/// <summary>
		/// changed becomes true only when the text was edited, parsed, and at least one box was
		/// checked. Otherwise newValue keeps 1.
		/// </summary>
		public bool changed = false;
		public decimal newValue = 1;
		private bool changedText;

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{

			this.Close();
		}

		/// <summary>
		/// Slots 0-2 are RTG1-RTG3 and slot 3 is the sale RTG. Slots are only ever set to true.
		/// </summary>
		public bool[] attributesToSet = new bool[4];
		private void btnSave_Click(object sender, RoutedEventArgs e)
		{
			if (chbRTG1.IsChecked == false && chbRTG2.IsChecked == false && chbRTG3.IsChecked == false && chbRTGSale.IsChecked == false)
			{
				MessageBox.Show("Select at least one RTG for setting value");
				return;
			}
			if (changedText)
			{
				// Parsing uses the invariant culture, so "1.5" gives 1.5. Text that fails to parse
				// closes the window with changed still false.
				if (decimal.TryParse(tbRTG.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value1))
				{
					if (chbRTG1.IsChecked == true) { attributesToSet[0] = true; };
					if (chbRTG2.IsChecked == true) { attributesToSet[1] = true; };
					if (chbRTG3.IsChecked == true) { attributesToSet[2] = true; };
					if (chbRTGSale.IsChecked == true) { attributesToSet[3] = true; };
					newValue =value1;
					changed = true;
				}
			}
			this.Close();
		}


		private void tbRTG_TextChanged(object sender, TextChangedEventArgs e)
		{
			changedText = true;
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				btnSave_Click(sender, e);
				// Marking the key handled keeps Enter and Escape from reaching the focused control
				// after the handler runs.
				e.Handled = true;
			}
			else if (e.Key == Key.Escape)
			{
				btnCancel_Click(sender, e);
				e.Handled = true;
			}
		}

		private void tbRTG_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			tbRTG.SelectAll();
		}
	}
}
