/*
 * Carries an auto-fill request's selection: the indices of the selected terms and, optionally, the
 * selected media plan tuples.
 */
using Database.Entities;

namespace CampaignEditor.Helpers {

    public sealed class AutoFillV2RequestedEventArgs : System.EventArgs
    {

        public AutoFillV2RequestedEventArgs(
            System.Collections.Generic.IReadOnlyList<int> selectedTermIndices,
            System.Collections.Generic.IReadOnlyList<MediaPlanTuple>? selectedTuples = null)
        {
            this.SelectedTermIndices = selectedTermIndices;
            this.SelectedTuples = selectedTuples;
        }

        public System.Collections.Generic.IReadOnlyList<int> SelectedTermIndices { get; }

        /// <summary>
        /// Stays null when the raiser passes no tuples to the constructor.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<MediaPlanTuple>? SelectedTuples { get; }
    }
}
