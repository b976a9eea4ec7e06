using System.Windows;
using System.Windows.Controls;
using CampaignEditor.Database;
using CampaignEditor.Database.Tables;
using Database.StoredProcedures;
using CampaignEditor.Data.Crud;
using CampaignEditor.GarveVia;
using CampaignEditor.GarveVia.ViewModels;
using CampaignEditor.StartupHelpers;
using CampaignEditor.Tab.ViewModels.Tables;
using Microsoft.Extensions.DependencyInjection;

namespace CampaignEditor.AutoFillV2
{
    public partial class AutoFillV2Window : Window
    {
        /// <summary>
        /// Chooses whether an interval action covers the whole interval or only its spots.
        /// </summary>
        private enum IntervalActionScope
        {
            Interval,
            Spots
        }
    }
}
