/*
 * Shows themed message dialogs through the same Show overloads as the standard WPF MessageBox.
 * Each shorter overload fills in defaults (caption "Campaign Editor", an OK button, no icon) and
 * forwards to the four-argument form, which builds a MessageBoxWindow, passes it to
 * DialogHelper.ShowDialog and then reads the window's Result.
 */
using CampaignEditor.Helpers;
using System.Windows;

namespace CampaignEditor
{
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "Campaign Editor", MessageBoxButton.OK, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            return Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return Show(messageBoxText, caption, button, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            var window = new MessageBoxWindow(messageBoxText, caption, button, icon);
            DialogHelper.ShowDialog(window);
            // Result stays None if the window closes without a button click, so the default for
            // the button set is returned instead, e.g. No for YesNo.
            return window.Result != MessageBoxResult.None ? window.Result : GetDefaultResult(button);
        }

        private static MessageBoxResult GetDefaultResult(MessageBoxButton button)
        {
            // Falls back to the least committal choice; unrecognised values give None.
            return button switch
            {
                MessageBoxButton.OK => MessageBoxResult.OK,
                MessageBoxButton.OKCancel => MessageBoxResult.Cancel,
                MessageBoxButton.YesNo => MessageBoxResult.No,
                MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
                _ => MessageBoxResult.None
            };
        }
    }
}
