/*
 * Builds the dialog window that MessageBox.Show displays. The constructor sets the caption and
 * message text, picks an icon badge from the MessageBoxImage value and creates one button per
 * answer. Clicking a button stores its answer in Result, sets DialogResult and closes the window,
 * so callers read Result after the window has closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CampaignEditor
{
    public partial class MessageBoxWindow : Window
    {
        /// <summary>
        /// Stays None until a button is clicked; closing the window any other way leaves it None.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        public MessageBoxWindow(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon)
        {
            InitializeComponent();

            // A null, empty or whitespace caption falls back to the application name, and the same
            // text also fills the caption element inside the window.
            Title = string.IsNullOrWhiteSpace(caption) ? "Campaign Editor" : caption;
            CaptionText.Text = Title;
            MessageText.Text = message;

            ApplyIcon(icon);
            BuildButtons(buttons);
        }

        private void ApplyIcon(MessageBoxImage icon)
        {
            var glyph = "i";
            Brush badgeBrush = (Brush)FindResource("AbacusBlueBrush");
            Brush foregroundBrush = Brushes.White;

            // Error, Hand and Stop share a red badge; Warning and Exclamation get a yellow one
            // with the theme text colour; Question gets violet; any other value, including None,
            // gets the blue information badge.
            if (icon == MessageBoxImage.Error || icon == MessageBoxImage.Hand || icon == MessageBoxImage.Stop)
            {
                glyph = "!";
                badgeBrush = (Brush)FindResource("AbacusRedBrush");
            }
            else if (icon == MessageBoxImage.Warning || icon == MessageBoxImage.Exclamation)
            {
                glyph = "!";
                badgeBrush = (Brush)FindResource("AbacusYellowBrush");
                foregroundBrush = (Brush)FindResource("AppTextBrush");
            }
            else if (icon == MessageBoxImage.Question)
            {
                glyph = "?";
                badgeBrush = (Brush)FindResource("AbacusVioletBrush");
            }
            else
            {
                glyph = "i";
                badgeBrush = (Brush)FindResource("AbacusBlueBrush");
            }

            IconBadge.Background = badgeBrush;
            IconGlyph.Text = glyph;
            IconGlyph.Foreground = foregroundBrush;
        }

        private void BuildButtons(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                // Buttons are appended in this order, so the styled default button comes last;
                // only OK and Yes are made default, so Enter triggers them.
                case MessageBoxButton.OKCancel:
                    AddButton("Cancel", MessageBoxResult.Cancel);
                    AddButton("OK", MessageBoxResult.OK, "AbacusBlueButtonStyle", true);
                    break;
                case MessageBoxButton.YesNo:
                    AddButton("No", MessageBoxResult.No);
                    AddButton("Yes", MessageBoxResult.Yes, "AbacusGreenButtonStyle", true);
                    break;
                case MessageBoxButton.YesNoCancel:
                    AddButton("Cancel", MessageBoxResult.Cancel);
                    AddButton("No", MessageBoxResult.No);
                    AddButton("Yes", MessageBoxResult.Yes, "AbacusGreenButtonStyle", true);
                    break;
                case MessageBoxButton.OK:
                default:
                    AddButton("OK", MessageBoxResult.OK, "AbacusBlueButtonStyle", true);
                    break;
            }
        }

        /// <summary>
        /// styleKey must name a resource reachable from this window, because FindResource throws
        /// when the key is not found.
        /// </summary>
        private void AddButton(string content, MessageBoxResult result, string? styleKey = null, bool isDefault = false)
        {
            // A Cancel answer also makes this the cancel button, so Escape clicks it; YesNo has no
            // such button, so Escape clicks none.
            var button = new Button
            {
                Content = content,
                MinWidth = 96,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = isDefault,
                IsCancel = result == MessageBoxResult.Cancel
            };

            if (!string.IsNullOrWhiteSpace(styleKey))
            {
                button.Style = (Style)FindResource(styleKey);
            }

            button.Click += (_, _) =>
            {
                Result = result;
                // DialogResult is true only for OK and Yes and false for Cancel and No, while
                // Result keeps the exact answer.
                DialogResult = result == MessageBoxResult.OK || result == MessageBoxResult.Yes;
                Close();
            };

            ButtonsPanel.Children.Add(button);
        }
    }
}
