/*
 * Fills a list of all users, sorted by trimmed name without regard to case, each shown with a
 * level label; the list stays empty until the caller awaits Initialize.
 */
using CampaignEditor.Controllers;
using CampaignEditor.Repositories;
using System.Windows;

namespace CampaignEditor.Main_Dialogs
{
    /// <summary>
    /// The list of every user with his level: below 0 the main administrator, 0 an administrator.
    /// </summary>
    public partial class WorkspaceAllUsers : Window
    {
        private readonly UserController _userController;

        public WorkspaceAllUsers(IUserRepository userRepository)
        {
            InitializeComponent();
            _userController = new UserController(userRepository);
        }

        public async Task Initialize()
        {
            // Each item is an anonymous object with Name and Level, and any level above 0, such as
            // 3, shows as "User".
            lvUsers.ItemsSource = (await _userController.GetAllUsers())
                .OrderBy(user => user.usrname.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(user => new
                {
                    Name = user.usrname.Trim(),
                    Level = user.usrlevel < 0 ? "Main administrator" : user.usrlevel == 0 ? "Administrator" : "User"
                })
                .ToList();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
