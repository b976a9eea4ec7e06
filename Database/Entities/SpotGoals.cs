/*
 * Holds goal figures for spots, with a current value and a P value for each measure: Insertations,
 * four Grp columns, four EqGrp columns and Budget. Every setter goes through Set, which raises
 * PropertyChanged only when a value actually changes. The + operator builds a fresh object that
 * sums each pair of fields, so callers can fold many rows into one total. AreEqualSpotGoals
 * compares all twenty values, and UpdateSpotGoal copies another object's values into this instance
 * so views bound to it see the new figures.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Database.Entities
{
    public class SpotGoals : INotifyPropertyChanged
    {
        /// <summary>
        /// Insertation counts are ints, while every other measure is decimal, which keeps sums of
        /// money and ratings exact.
        /// </summary>
        private int _ins, _insP;
        private decimal _grp, _grpP, _grp2, _grp2P, _grp3, _grp3P, _grpSale, _grpSaleP,
                        _eq1, _eq1P, _eq2, _eq2P, _eq3, _eq3P, _eqSale, _eqSaleP, _budget, _budgetP;
        /// <summary>
        /// A new instance starts with all twenty values at zero, and no event is raised until a
        /// setter changes one.
        /// </summary>
        public SpotGoals() { }
        // "P" = the planned (reference/previous) value shown next to the current one; not a percentage.
        public int Insertations { get => _ins; set => Set(ref _ins, value); }
        public int InsertationsP { get => _insP; set => Set(ref _insP, value); }
        /// <summary>
        /// Each measure has a P twin. The operator, the equality check and the copy method list
        /// every one of them, so a new measure needs a backing field and an entry in all three.
        /// </summary>
        public decimal Grp { get => _grp; set => Set(ref _grp, value); }
        public decimal GrpP { get => _grpP; set => Set(ref _grpP, value); }
        public decimal Grp2 { get => _grp2; set => Set(ref _grp2, value); }
        public decimal Grp2P { get => _grp2P; set => Set(ref _grp2P, value); }
        public decimal Grp3 { get => _grp3; set => Set(ref _grp3, value); }
        public decimal Grp3P { get => _grp3P; set => Set(ref _grp3P, value); }
        public decimal GrpSale { get => _grpSale; set => Set(ref _grpSale, value); }
        public decimal GrpSaleP { get => _grpSaleP; set => Set(ref _grpSaleP, value); }
        /// <summary>
        /// EqGrp values follow the same four-column layout as the Grp values.
        /// </summary>
        public decimal EqGrp1 { get => _eq1; set => Set(ref _eq1, value); }
        public decimal EqGrp1P { get => _eq1P; set => Set(ref _eq1P, value); }
        public decimal EqGrp2 { get => _eq2; set => Set(ref _eq2, value); }
        public decimal EqGrp2P { get => _eq2P; set => Set(ref _eq2P, value); }
        public decimal EqGrp3 { get => _eq3; set => Set(ref _eq3, value); }
        public decimal EqGrp3P { get => _eq3P; set => Set(ref _eq3P, value); }
        public decimal EqGrpSale { get => _eqSale; set => Set(ref _eqSale, value); }
        public decimal EqGrpSaleP { get => _eqSaleP; set => Set(ref _eqSaleP, value); }
        public decimal Budget { get => _budget; set => Set(ref _budget, value); }
        public decimal BudgetP { get => _budgetP; set => Set(ref _budgetP, value); }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// One shared setter serves all twenty properties. name is filled in automatically with the
        /// calling property's name, so callers must not pass it.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Equal values return early, so assigning 5 to a field already holding 5 raises no
            // event. For decimal, 1.0 and 1.00 also count as equal here.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            // The field is stored before the event fires, so handlers that read the property see
            // the new value.
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>Field-by-field sum; returns a new object (DayPartGoalsGrid.xaml.cs:64 uses +=, SummaryGrid.xaml.cs:83 Aggregate).</summary>
        public static SpotGoals operator +(SpotGoals a, SpotGoals b) => new SpotGoals
        {
            Insertations = a.Insertations + b.Insertations, InsertationsP = a.InsertationsP + b.InsertationsP,
            Grp = a.Grp + b.Grp, GrpP = a.GrpP + b.GrpP, Grp2 = a.Grp2 + b.Grp2, Grp2P = a.Grp2P + b.Grp2P,
            Grp3 = a.Grp3 + b.Grp3, Grp3P = a.Grp3P + b.Grp3P, GrpSale = a.GrpSale + b.GrpSale, GrpSaleP = a.GrpSaleP + b.GrpSaleP,
            EqGrp1 = a.EqGrp1 + b.EqGrp1, EqGrp1P = a.EqGrp1P + b.EqGrp1P, EqGrp2 = a.EqGrp2 + b.EqGrp2, EqGrp2P = a.EqGrp2P + b.EqGrp2P,
            EqGrp3 = a.EqGrp3 + b.EqGrp3, EqGrp3P = a.EqGrp3P + b.EqGrp3P, EqGrpSale = a.EqGrpSale + b.EqGrpSale, EqGrpSaleP = a.EqGrpSaleP + b.EqGrpSaleP,
            Budget = a.Budget + b.Budget, BudgetP = a.BudgetP + b.BudgetP
        };

        /// <summary>True when every value (current and P) is equal.</summary>
        public static bool AreEqualSpotGoals(SpotGoals a, SpotGoals b) =>
            a.Insertations == b.Insertations && a.InsertationsP == b.InsertationsP &&
            a.Grp == b.Grp && a.GrpP == b.GrpP && a.Grp2 == b.Grp2 && a.Grp2P == b.Grp2P &&
            a.Grp3 == b.Grp3 && a.Grp3P == b.Grp3P && a.GrpSale == b.GrpSale && a.GrpSaleP == b.GrpSaleP &&
            a.EqGrp1 == b.EqGrp1 && a.EqGrp1P == b.EqGrp1P && a.EqGrp2 == b.EqGrp2 && a.EqGrp2P == b.EqGrp2P &&
            a.EqGrp3 == b.EqGrp3 && a.EqGrp3P == b.EqGrp3P && a.EqGrpSale == b.EqGrpSale && a.EqGrpSaleP == b.EqGrpSaleP &&
            a.Budget == b.Budget && a.BudgetP == b.BudgetP;

        /// <summary>Copies every value from other into this object in place (raises PropertyChanged so bound cells refresh).</summary>
        public void UpdateSpotGoal(SpotGoals other)
        {
            // Assigns through the properties, not the fields, so each differing value raises its
            // own event while equal ones stay silent. Listeners can see a half-copied object
            // between events.
            Insertations = other.Insertations; InsertationsP = other.InsertationsP;
            Grp = other.Grp; GrpP = other.GrpP; Grp2 = other.Grp2; Grp2P = other.Grp2P; Grp3 = other.Grp3; Grp3P = other.Grp3P;
            GrpSale = other.GrpSale; GrpSaleP = other.GrpSaleP; EqGrp1 = other.EqGrp1; EqGrp1P = other.EqGrp1P;
            EqGrp2 = other.EqGrp2; EqGrp2P = other.EqGrp2P; EqGrp3 = other.EqGrp3; EqGrp3P = other.EqGrp3P;
            EqGrpSale = other.EqGrpSale; EqGrpSaleP = other.EqGrpSaleP; Budget = other.Budget; BudgetP = other.BudgetP;
        }
    }
}
