/*
 * Shows one user's name with a toggle button for a campaign special permission, and styles the
 * button and border green when allowed and plain when not. A click never changes the control's own
 * state. It raises ToggleClicked and leaves the owner to decide and call SetAllowed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CampaignEditor.UserControls
{
    public partial class CampaignSpecialPermissionItem : UserControl
    {
        public CampaignEditor.DTOs.UserDTO.UserDTO User { get; private set; }
        public bool IsAllowed { get; private set; }

        public CampaignSpecialPermissionItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must run before the control is shown; a null user or null usrname throws here.
        /// </summary>
        public void Initialize(CampaignEditor.DTOs.UserDTO.UserDTO user, bool isAllowed)
        {
            User = user;
            lblUsername.Content = user.usrname.Trim();
            SetAllowed(isAllowed);
        }

        /// <summary>
        /// The owner also calls this after ToggleClicked to apply its decision. Each call builds
        /// new brushes for the allowed colors.
        /// </summary>
        public void SetAllowed(bool isAllowed)
        {
            IsAllowed = isAllowed;

            btnToggle.IsChecked = isAllowed;
            btnToggle.Content = isAllowed ? "Allowed" : "Allow";

            btnToggle.Background = isAllowed
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DCEED8"))
                : Brushes.White;

            btnToggle.BorderBrush = isAllowed
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6AA84F"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAB4C3"));

            btnToggle.Foreground = isAllowed
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#285C1C"))
                : Brushes.Black;

            bdContainer.BorderBrush = isAllowed
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8FBF7A"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D6DCE5"));

            bdContainer.Background = isAllowed
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F6FBF4"))
                : Brushes.White;
        }

        public event EventHandler ToggleClicked;

        private void btnToggle_Click(object sender, RoutedEventArgs e)
        {
            // Undoes the toggle the click just made, so the check state keeps matching IsAllowed
            // until SetAllowed is called.
            btnToggle.IsChecked = IsAllowed;
            ToggleClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
