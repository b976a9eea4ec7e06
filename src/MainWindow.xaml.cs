/*
 * Signs a user in. The name and password entered are checked against the user the repository
 * returns for that name. On a match the user is stored in the static field and the window closes
 * with DialogResult true. Empty input or a failed check shows a message and leaves the window
 * open.
 */
using CampaignEditor.DTOs.UserDTO;
using CampaignEditor.Repositories;
using System.Windows;

namespace CampaignEditor
{
    /// <summary>
    /// The sign-in window. On success the signed-in user stands in <see cref="user"/> for the
    /// rest of the program.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so other windows read the signed-in user as MainWindow.user. It holds an empty
        /// UserDTO until a sign-in succeeds.
        /// </summary>
        public static UserDTO user = new UserDTO();

        private readonly IUserRepository _userRepository;

        public MainWindow(IUserRepository userRepository)
        {
            _userRepository = userRepository;
            InitializeComponent();
            tbUsername.Focus();
        }

        private async void btnSignIn_Click(object sender, RoutedEventArgs e)
        {
            var name = tbUsername.Text.Trim();
            if (name.Length == 0 || pbPassword.Password.Length == 0)
            {
                MessageBox.Show("Enter the user name and the password.", "Sign in", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabled during the await so a second click cannot start another lookup. The finally
            // block enables it again on every path.
            btnSignIn.IsEnabled = false;
            try
            {
                var found = await _userRepository.GetUserByUsername(name);
                if (found == null || found.usrpass != pbPassword.Password)
                {
                    MessageBox.Show("Wrong user name or password.", "Sign in", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                user = found;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Cannot reach the database: " + ex.Message, "Sign in", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSignIn.IsEnabled = true;
            }
        }
    }
}
