/*
 * Shows a window whose text block displays the given message, defaulting to a
 * calculation-in-progress notice.
 */
using System.Windows;

namespace CampaignEditor.AutoPoke;

/// <summary>
/// Interaction logic for CalculatingWindow.xaml
/// </summary>
public partial class CalculatingWindow : Window
{
    public CalculatingWindow(string message = "Calculation in progress...")
    {
        InitializeComponent();
        textBlock.Text = message; 
    }
}
