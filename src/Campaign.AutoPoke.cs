using Database.Entities;
using System.ComponentModel;
using System.Windows;

namespace CampaignEditor
{
    /// <summary>
    /// AutoPoke joined to the campaign: it works on the shown version's plans and the selected
    /// channels, and the spot codes it finds are written into the terms, priced into their plans
    /// and saved with them. It hides when closed, until this window closes.
    /// </summary>
    public partial class Campaign
    {
        private AutoPoke.AutoPoke? _autoPoke;
        // What AutoPoke last got of each part it shows, so only a changed part is built again.
        private readonly Dictionary<string, object> _autoPokeParts = new Dictionary<string, object>();

        private void miAutoPoke_Click(object sender, RoutedEventArgs e)
        {
            if (IsReadOnly)
                return;
            if (_autoPoke == null)
            {
                _autoPoke = new AutoPoke.AutoPoke { Owner = this };
                _autoPoke.Initialize(ForecastData, MediaPlanTuples, MpConverter);
                _autoPoke.PokeTermsAcquiredEvent += AutoPoke_PokeTermsAcquiredEvent;
                _autoPoke.Activated += (_, _) => UpdateAutoPoke();
                Closing += Campaign_AutoPokeClosing;
            }
            UpdateAutoPoke();
            _autoPoke.CheckSelectedChannels(SelectedChannels);
            _autoPoke.Show();
            _autoPoke.Activate();
        }

        private void UpdateAutoPoke()
        {
            var parts = new Dictionary<string, object>
            {
                ["dates"] = ForecastData.Campaign.cmpsdate + ForecastData.Campaign.cmpedate,
                ["goals"] = ForecastData.Goals,
                ["channels"] = ForecastData.Channels,
                ["spots"] = ForecastData.Spots,
                ["dayparts"] = ForecastData.DayPartsDict,
            };
            foreach (var (name, value) in parts)
            {
                if (_autoPokeParts.TryGetValue(name, out var given) && !Equals(given, value))
                    _autoPoke!.UpdateProperty(ForecastData, name);
                _autoPokeParts[name] = value;
            }
        }

        private async void AutoPoke_PokeTermsAcquiredEvent(object? sender, AutoPoke.PokeTermsAcquiredEventArgs e)
        {
            var terms = new List<MediaPlanTerm>();
            foreach (var pokeTerm in e.PokeTerms)
            {
                var tuple = MediaPlanTuples.First(t => t.MediaPlan.xmpid == pokeTerm.xmpid);
                var term = tuple.Terms.First(t => t != null && t.Xmptermid == pokeTerm.xmptermId)!;
                term.Spotcode = (term.Spotcode ?? "") + string.Concat(pokeTerm.selectedSpotcodes);
                terms.Add(term);
            }
            await ApplyToolChanges(Enumerable.Empty<MediaPlanTuple>(), terms);
        }

        private void Campaign_AutoPokeClosing(object? sender, CancelEventArgs e)
        {
            if (e.Cancel)
                return;
            _autoPoke!.shouldWindowClose = true;
            _autoPoke.Close();
        }
    }
}
