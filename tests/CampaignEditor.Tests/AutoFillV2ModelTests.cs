/*
 * Unit tests of AutoFillV2 model pieces: the percentage penalty of the selection policy, the stop
 * and cancel rules of an execution, metric bag reads, spot code cleanup on a scoped term and the
 * summed percentage of a matrix row.
 */
using CampaignEditor.AutoFillV2;
using Database.Entities;
using Xunit;

namespace CampaignEditor.Tests
{
    public class AutoFillV2ModelTests
    {
        [Fact]
        public void PercentagePenalty_grows_past_the_tolerance_and_spares_the_allowed_side()
        {
            // 1 * (0.1 * 49 + (7 - 5.7)^2) = 6.59
            Assert.Equal(6.59m, AutoFillV2SelectionPolicy.PercentagePenalty(7m, 0m, AutoFillV2ConstraintDirection.Flexible, 0));
            // Under Minimum a value above the bound costs nothing, and under Maximum a value below
            // it costs nothing; going above a Maximum is penalized.
            Assert.Equal(0m, AutoFillV2SelectionPolicy.PercentagePenalty(40m, 30m, AutoFillV2ConstraintDirection.Minimum, 5));
            Assert.Equal(0m, AutoFillV2SelectionPolicy.PercentagePenalty(20m, 30m, AutoFillV2ConstraintDirection.Maximum, 5));
            Assert.True(AutoFillV2SelectionPolicy.PercentagePenalty(40m, 30m, AutoFillV2ConstraintDirection.Maximum, 5) > 0m);
            // Strictness is clamped to 0..10.
            Assert.Equal(
                AutoFillV2SelectionPolicy.PercentagePenalty(35m, 30m, AutoFillV2ConstraintDirection.Flexible, 10),
                AutoFillV2SelectionPolicy.PercentagePenalty(35m, 30m, AutoFillV2ConstraintDirection.Flexible, 25));
        }

        [Fact]
        public void Execution_offers_stop_after_ten_seconds_and_cancellation_wins()
        {
            var elapsed = TimeSpan.FromSeconds(9);
            // The execution reads elapsed time through the lambda, which captures the local, so
            // assigning elapsed later moves the clock without any waiting.
            using var execution = new AutoFillV2Execution(() => elapsed);
            // At nine seconds a stop request is ignored, and Checkpoint returns normally.
            execution.RequestStop();
            Assert.False(execution.StopRequested);
            execution.Checkpoint();

            elapsed = TimeSpan.FromSeconds(11);
            Assert.True(execution.CanStop);
            execution.RequestStop();
            // Once a stop has been requested, stopping is no longer offered.
            Assert.False(execution.CanStop);
            Assert.Throws<AutoFillV2StopRequestedException>(() => execution.Checkpoint());

            // Assert.Throws matches the exact type, so after Cancel the checkpoint throws a plain
            // OperationCanceledException even though a stop is pending.
            execution.Cancel();
            Assert.Throws<OperationCanceledException>(() => execution.Checkpoint());
        }

        [Fact]
        public void MetricBag_reads_each_metric_and_counts_one_insertion_by_default()
        {
            var bag = new AutoFillV2MetricBag { Budget = 120m, Grp = 3.5m };

            Assert.Equal(120m, bag.GetValue(AutoFillV2MetricType.Budget));
            Assert.Equal(3.5m, bag.GetValue(AutoFillV2MetricType.GRP));
            // Insertations was never set, yet it reads as 1.
            Assert.Equal(1m, bag.GetValue(AutoFillV2MetricType.Insertations));
        }

        [Fact]
        public void ExistingSpotcodes_strips_the_separators_and_reads_blank_as_empty()
        {
            AutoFillV2ScopedTerm Term(string? spotcode) => new() { Term = new MediaPlanTerm { Spotcode = spotcode } };

            // The $ separator is removed, and both null and whitespace-only codes read as an empty
            // string.
            Assert.Equal("AB", Term("A$B").ExistingSpotcodes);
            Assert.Equal(string.Empty, Term(null).ExistingSpotcodes);
            Assert.Equal(string.Empty, Term("  ").ExistingSpotcodes);
        }

        [Fact]
        public void MatrixRow_percentage_is_the_sum_of_its_cells_at_each_read()
        {
            var row = new AutoFillV2MatrixRow();
            row.Cells.Add(new AutoFillV2MatrixCell { ColumnKey = "A", Percentage = 40m });
            row.Cells.Add(new AutoFillV2MatrixCell { ColumnKey = "B", Percentage = 35m });
            Assert.Equal(75m, row.RowPercentage);

            // The row percentage is not cached: a cell changed after the first read shows in the
            // next one, 40 + 60 = 100.
            row.Cells[1].Percentage = 60m;
            Assert.Equal(100m, row.RowPercentage);
        }
    }
}
