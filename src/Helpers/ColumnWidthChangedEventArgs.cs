/*
 * Reports a column's new width and its index to handlers; only the constructor sets these two
 * values.
 */
using System;

namespace CampaignEditor.Helpers {
    public class ColumnWidthChangedEventArgs {
        public double Width { get; private set; }
        public int Index { get; private set; }

        public ColumnWidthChangedEventArgs(double width, int index) {
            this.Width = width;
            this.Index = index;
        }
    }
}
