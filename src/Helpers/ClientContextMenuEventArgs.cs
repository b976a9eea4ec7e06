/*
 * Carries the client a context-menu action applies to and which of the four Options was chosen.
 */
using Database.DTOs.ClientDTO;
using System;

namespace CampaignEditor.Helpers
{
    public class ClientContextMenuEventArgs : EventArgs
    {
        public enum Options
        {
            UsersOfClient,
            NewCampaign,
            RenameClient,
            DeleteClient
        }

        public ClientDTO Client { get; private set; }
        /// <summary>
        /// Typed as Enum rather than Options, so handlers cast it back to Options before comparing.
        /// </summary>
        public Enum Option { get; private set; }


        public ClientContextMenuEventArgs(ClientDTO client, Options options)
        {
            Client = client;
            this.Option = options;

        }
    }
}
