/*
 * Window showing a legend of validation statuses, each with a color, a status code and a
 * description, bound through a DataContext set to the window itself. ValidationLegendInfo raises
 * change notification only for Count. A bound count therefore updates live, while later changes to
 * the other fields do not appear in the view.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace CampaignEditor.Helpers
{
    /// <summary>
    /// Interaction logic for ValidationLegend.xaml
    /// </summary>
    public partial class ValidationLegend : Window
    {
        /// <summary>
        /// This property raises no change notification, but bindings still see the collection
        /// because it is filled before DataContext is set.
        /// </summary>
        public ObservableCollection<ValidationLegendInfo> Statuses { get; set; }
        public ValidationLegend()
        {
            InitializeComponent();
            // Eight entries: six numbered statuses and two with a blank status code, covering
            // airings added or canceled relative to a previous version.
            Statuses = new ObservableCollection<ValidationLegendInfo>()
            {
                 new ValidationLegendInfo() {Color=Brushes.LightGreen,Status="1",Description="Realized as planned - ( accept everything ) "},
                  new ValidationLegendInfo(){Color=Brushes.Orange,Status="2",Description="Changed time / program schedule - ( manually changed coefs ) "},
                   new ValidationLegendInfo(){ Color=Brushes.Yellow,Status="3",Description="Gratis airing 1 - ( calculate trp's, don't calculate price ) "},
                   new ValidationLegendInfo(){Color=Brushes.LightGoldenrodYellow,Status="4",Description="Gratis airing 2 - ( our expense, free for client ) "},
                   new ValidationLegendInfo(){Color=Brushes.OrangeRed,Status="5",Description="Wrong airings - ( don't calculate trp's, don't calculate price ) "},
                   new ValidationLegendInfo(){Color=Brushes.PaleVioletRed,Status="6",Description="Warning, different duration, coef... - (don't calculate trp's, don't calculate price) "},
                   new ValidationLegendInfo(){ Color=Brushes.DodgerBlue,Status=" ",Description="Additional airing ( added in new version ) "},
                   new ValidationLegendInfo(){ Color=Brushes.Gray,Status=" ",Description="Canceled airing ( deleted since previous version ) "},
            };
            // Setting DataContext last makes bindings resolve against the already filled Statuses.
            this.DataContext = this;
            
        }
    }


    public class ValidationLegendInfo : INotifyPropertyChanged
    {
        public Brush Color { get; set; }
        public string Status { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Backing store for Count. Count's setter raises PropertyChanged on every assignment, even
        /// when the value is unchanged.
        /// </summary>
        private int _count { get; set; }
        public int Count { 
            get {
                return _count;
            }
            set {
                _count = value;
                OnPropertyChanged("Count");
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the caller's member name when no name is passed; Count passes
        /// "Count" explicitly.
        /// </summary>
        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyname = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyname));
        }


    }
}
