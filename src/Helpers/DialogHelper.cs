/*
 * Shows WPF windows, WPF common dialogs and WinForms common dialogs modally, each attached to an
 * owner chosen by ResolveOwner. The Window overload keeps the dialog in OpenDialogs while it is
 * shown, so dialogs opened from inside it pick it as their owner. Each overload checks that the
 * call is on the UI thread, and VerifyAccess throws if it is not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace CampaignEditor.Helpers {
    public static class DialogHelper {
        /// <summary>
        /// A stack of the Window dialogs shown through this class that are still open, most recent
        /// last.
        /// </summary>
        private static readonly List<Window> OpenDialogs = new List<Window>();

        public static bool? ShowDialog(Window dialog, DependencyObject? openedFrom = null) {
            dialog.Dispatcher.VerifyAccess();

            Window? owner = ResolveOwner(openedFrom, dialog);
            if (owner != null && owner != dialog) {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                dialog.ShowInTaskbar = false;
            }
            else {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dialog.ShowInTaskbar = true;
            }

            dialog.ShowActivated = true;
            OpenDialogs.Add(dialog);
            try {
                return dialog.ShowDialog();
            }
            finally {
                // Removal in finally keeps the stack clear of closed windows even if ShowDialog
                // throws.
                OpenDialogs.Remove(dialog);
            }
        }

        public static bool? ShowDialog(Microsoft.Win32.CommonDialog dialog, DependencyObject? openedFrom = null) {
            Application.Current?.Dispatcher.VerifyAccess();

            Window? owner = ResolveOwner(openedFrom);
            return owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        }

        public static Forms.DialogResult ShowDialog(Forms.CommonDialog dialog, DependencyObject? openedFrom = null) {
            Application.Current?.Dispatcher.VerifyAccess();

            Window? owner = ResolveOwner(openedFrom);
            if (owner != null) {
                // WinForms dialogs need an IWin32Window, so the WPF owner's handle is wrapped;
                // EnsureHandle creates the handle if the window has none yet.
                var nativeOwner = new NativeDialogOwner(new WindowInteropHelper(owner).EnsureHandle());
                return dialog.ShowDialog(nativeOwner);
            }

            return dialog.ShowDialog();
        }

        private sealed class NativeDialogOwner : Forms.IWin32Window {
            public NativeDialogOwner(IntPtr handle) {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }

        /// <summary>
        /// Owner search order: openedFrom as a window or its containing window, then the dialog's
        /// existing Owner, accepted only if visible and not the dialog itself.
        /// </summary>
        private static Window? ResolveOwner(DependencyObject? openedFrom, Window? dialog = null) {
            Window? owner = openedFrom as Window ??
                (openedFrom != null ? Window.GetWindow(openedFrom) : null);

            owner ??= dialog?.Owner;
            if (owner != null && owner != dialog && owner.IsVisible)
                return owner;

            // If that fails, it tries the most recently shown visible dialog, then any visible
            // active application window, then the visible main window, and otherwise returns null.
            owner = OpenDialogs.LastOrDefault(window => window != dialog && window.IsVisible);
            owner ??= Application.Current?.Windows
                .OfType<Window>()
                .FirstOrDefault(window => window != dialog && window.IsVisible && window.IsActive);

            Window? mainWindow = Application.Current?.MainWindow;
            owner ??= mainWindow != dialog && mainWindow?.IsVisible == true ? mainWindow : null;

            return owner;
        }
    }
}
