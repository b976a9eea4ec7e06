/*
 * Tests the SpotGoals type in memory. One test checks that adding two instances builds a new one
 * and leaves the inputs unchanged. The other checks that copying values in raises change
 * notifications only for the fields that differ.
 */
using Database.Entities;
using Xunit;

namespace CampaignEditor.Tests
{
    public class SpotGoalsTests
    {
        [Fact]
        public void Sum_returns_a_new_object_with_every_value_added()
        {
            // InsertationsP is set only on a, so the sum's value of 1 shows that a value left
            // unset counts as 0.
            var a = new SpotGoals { Insertations = 2, Grp = 1.5m, Budget = 100m, InsertationsP = 1 };
            var b = new SpotGoals { Insertations = 3, Grp = 2m, Budget = 50m };

            var sum = a + b;

            Assert.NotSame(a, sum);
            Assert.Equal(5, sum.Insertations);
            Assert.Equal(3.5m, sum.Grp);
            Assert.Equal(150m, sum.Budget);
            Assert.Equal(1, sum.InsertationsP);
            // a still holds 2, so + doesn't change its left operand.
            Assert.Equal(2, a.Insertations);
        }

        [Fact]
        public void UpdateSpotGoal_raises_PropertyChanged_for_changed_values()
        {
            var target = new SpotGoals();
            var changed = new List<string?>();
            target.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            // Only Grp differs from the defaults, so it is the only notification expected.
            target.UpdateSpotGoal(new SpotGoals { Grp = 4m });

            Assert.Equal(new[] { nameof(SpotGoals.Grp) }, changed);
            Assert.Equal(4m, target.Grp);
        }
    }
}
