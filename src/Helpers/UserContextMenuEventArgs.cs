/*
 * EventArgs subclass carrying a chosen context menu option. The constructor accepts only the
 * nested Options enum, but the property is typed as the base Enum, so handlers must cast it back.
 */
using System;

namespace CampaignEditor.Helpers
{
    public class UserContextMenuEventArgs : EventArgs
    {
        public Enum Option { get; private set; }


        public UserContextMenuEventArgs(Options option)
        {
            Option = option;
        }

        public enum Options
        {
            NewClient = 0,
        }

    }
}
