/*
 * Changes a user's password. Initialize must run first to set the user, whose stored password the
 * old-password box is checked against. Save checks the three boxes, writes the new password
 * through UserController and closes with DialogResult true.
 */
using CampaignEditor.Controllers;
using CampaignEditor.DTOs.UserDTO;
using CampaignEditor.Repositories;
using System.Windows;

namespace CampaignEditor.Main_Dialogs
{
    /// <summary>
    /// The user changes the password that sign-in checks (users.usrpass).
    /// </summary>
    public partial class ChangePassword : Window
    {
        private readonly UserController _userController;
        /// <summary>
        /// Initialize replaces this with the caller's object, which Save then updates in place.
        /// </summary>
        private UserDTO _user = new UserDTO();

        public ChangePassword(IUserRepository userRepository)
        {
            InitializeComponent();
            _userController = new UserController(userRepository);
        }

        public void Initialize(UserDTO user)
        {
            _user = user;
            Title = $"Change password for {user.usrname.Trim()}";
            pbOld.Focus();
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order and only the first failure is shown: a wrong current
            // password is reported before an empty or mismatched new one.
            string? problem = pbOld.Password != _user.usrpass ? "The current password is wrong."
                : pbNew.Password.Length == 0 ? "Enter the new password."
                : pbNew.Password != pbConfirm.Password ? "The new passwords differ."
                : null;
            if (problem != null)
            {
                MessageBox.Show(problem, "Change password", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnSave.IsEnabled = false;
            try
            {
                // A false result leaves the password as it was and keeps the dialog open for
                // another try.
                if (!await _userController.UpdateUserPassword(_user.usrid, pbNew.Password))
                {
                    MessageBox.Show("The password was not changed.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    btnSave.IsEnabled = true;
                    return;
                }
                // The signed-in user keeps the new password, so a second change checks against it.
                _user.usrpass = pbNew.Password;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("The password was not changed.\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                btnSave.IsEnabled = true;
            }
        }
    }
}
