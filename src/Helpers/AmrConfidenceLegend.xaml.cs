/*
 * A window that lists colour-coded status legend entries. It sets itself as DataContext so its
 * XAML can bind to Statuses.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace CampaignEditor.Helpers
{
    public partial class AmrConfidenceLegend : Window
    {
        public ObservableCollection<ValidationLegendInfo> Statuses { get; set; }

        public AmrConfidenceLegend()
        {
            InitializeComponent();
            // Three entries, listed in the order 3, 1, 2, with brushes parsed from hex colour
            // strings by BrushConverter.
            Statuses = new ObservableCollection<ValidationLegendInfo>
            {
                new ValidationLegendInfo { Color = (SolidColorBrush)new BrushConverter().ConvertFromString("#D8D1A8")!,   Status = "3", Description = "Manually marked programs by the user. This flag can be set on right-click on the desired program, and then select option \"Mark not emitting\".To return flag to default state, right-click on the desired program and select option \"Mark default emitting\"" },
                new ValidationLegendInfo { Color = (SolidColorBrush)new BrushConverter().ConvertFromString("#C4C4C0")!,  Status = "1", Description = "The majority of the found emits has primary rating equal to 0. The majority is by default 70% and can be changed inside Define Zero Majority button." },
                new ValidationLegendInfo { Color = (SolidColorBrush)new BrushConverter().ConvertFromString("#DEBDBD")!, Status = "2",  Description = "None emits could be found for the specified program, or only one is found, with the primary rating less than 0.1." },
            };
            // The class raises no property-change notification, so Statuses has to be filled
            // before DataContext is set for the bindings to see it.
            this.DataContext = this;
        }
    }
}
