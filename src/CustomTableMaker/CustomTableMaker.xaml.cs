/*
 * Window for composing a custom table. On construction it adds one unchecked check box per entry
 * in showFields to the spShowFields panel.
 */
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor.CustomTableMaker
{
    /// <summary>
    /// Interaction logic for CustomTableMaker.xaml
    /// </summary>
    public partial class CustomTableMaker : Window
    {
       /// <summary>
       /// Measures offered as check boxes; their order here is their display order.
       /// </summary>
       string[] showFields = { "Budget", "GRP", "EqGRP", "EqCPP", "Airings" };
        string[] headers = { "None", "Day", "Week", "Month", "Target", "Spot", "Channel", "Channel Group", "Day Part" };

        public CustomTableMaker()
        {
            InitializeComponent();
            // Must run after InitializeComponent, which creates spShowFields.
            InitializeFields();
        }

        private void InitializeFields()
        {
           foreach(string s in showFields)
            {
                CheckBox check = new CheckBox();
                check.Content = s;
                spShowFields.Children.Add(check);
            }
        }
    }
}
