/*
 * Nested private enum saying whether an action applies to an interval or to spots.
 */
using System.Windows;

namespace CampaignEditor.AutoFillV2
{
    public partial class AutoFillV2Window : Window
    {
        private enum IntervalActionScope
        {
            Interval,
            Spots
        }
    }
}
