using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor.AutoPoke
{
    /// <summary>
    /// Interaction logic for ListViewPercentItems.xaml
    /// </summary>
    public partial class ListViewPercentItems : UserControl
    {
        #region Fields
        private IEnumerable<object>? objectsToAdd;
        private string btnEnableCoefficientsFalse = "Enable Coefs";
        private string btnEnableCoefficientsTrue = "Disable Coefs";
        private bool enableCoefficients = false;
        private bool selectAll = false;
        /// <summary>
        /// This index matches the ComboBox order GRP, INS, BUD in the XAML, so that order and the
        /// enum order must stay the same.
        /// </summary>
        private int defaultGoalIndex = (int)ConstraintGoals.GRP;

        /// <summary>
        /// Restricciones de objetivo para las posiciones
        /// </summary>
        public enum ConstraintGoals
        {
            GRP,
            INS,
            BUD
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor que se utiliza en el autopoke para elegir los spotcodes que 
        /// se insertarán.
        /// </summary>
        public ListViewPercentItems()
        {
            InitializeComponent();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Función pública que inicializa este control
        /// </summary>
        /// <param name="objects">Objetos para mostar en el control</param>
        /// <param name="defaultGoal">Meta por defecto</param>
        public void Initialize(IEnumerable<object> objects,
            ConstraintGoals defaultGoal = ConstraintGoals.GRP)
        {
            this.objectsToAdd = objects;
            SetListView();
            // This is stored after the list is built. It only takes effect the next time
            // coefficients are switched on through SetEnabledListView.
            defaultGoalIndex = (int)defaultGoal;
        }

        /// <summary>
        /// Función pública que establece el mismo estado en todas las opciones
        /// </summary>
        public void CheckAll(bool value)
        {
            /* Catches a bad call */
            if (listView == null)
                return;

            // Only items not already in the requested state are touched, which avoids raising
            // change events on the others.
            var wrongObjects = listView.Items.Cast<CheckboxPercentItem>().Where(i => i.IsChecked() == !value);

            if (wrongObjects.Count() == 0)
                return;

            foreach (CheckboxPercentItem item in wrongObjects)
            {
                item.SetChecked(value);
            }
        }

        /// <summary>
        /// Chequea si hay alguna opción sin tildar
        /// </summary>
        /// <returns>Devuelve true si hay algún dato que no se haya seleccionado</returns>
        private bool CheckIfHasUnselected()
        {
            /* Catches a bad call */
            if (listView == null)
                return false;

            var unsel = listView.Items.Cast<CheckboxPercentItem>().Where(i => !i.IsChecked());
            if (unsel.Count() > 0) return true;
            return false;
        }

        /// <summary>
        /// Función pública que establece un valor por cada indice
        /// </summary>
        /// <param name="index">Index que se quiere setear</param>
        /// <param name="value">Valor que se quiere setear</param>
        public void CheckByIndex(int index, bool value)
        {
            /* Catches a bad call */
            if (listView == null)
                return;

            // Negative indexes are not guarded, and items[-1] would throw.
            var items = listView.Items.Cast<CheckboxPercentItem>().ToList();
            if (items.Count > index)
                items[index].SetChecked(value);
        }

        /// <summary>
        /// Una función que desactiva o activa la el ingreso manual de las coeficientes
        /// </summary>
        private void SetEnabledListView()
        {
            btnEnableCoefs.Content = enableCoefficients ? btnEnableCoefficientsTrue : btnEnableCoefficientsFalse;
            SetEnabledListViewItems();
            btnEqualPercent.Visibility = enableCoefficients ? Visibility.Visible : Visibility.Hidden;
            cbGoals.Visibility = enableCoefficients ? Visibility.Visible : Visibility.Hidden;
            if (cbGoals.Visibility == Visibility.Visible)
            {
                cbGoals.SelectedIndex = defaultGoalIndex;
            }
        }

        /// <summary>
        /// Función que establece los items de la lista
        /// </summary>
        private void SetListView()
        {
            /* Catches a bad call */
            if (listView == null)
                return;

            if (listView.Items.Count > 0)
                listView.Items.Clear();

            // Every item starts with an equal share, e.g. 4 objects gives 0.25 each. Max(1, ...)
            // keeps an empty list from dividing by zero. objectsToAdd must already be set by
            // Initialize.
            decimal vPorc = 1.0M / (decimal)Math.Max(1, objectsToAdd.Count());

            foreach (object objectToAdd in objectsToAdd)
            {
                CheckboxPercentItem percentItem = new CheckboxPercentItem();
                percentItem.Initialize(objectToAdd, vPorc);
                listView.Items.Add(percentItem);
            }
        }

        /// <summary>
        /// Una función públic que establece la meta par activar la meta por spot
        /// </summary>
        public void SetGoal(string goal)
        {
            // The match is case-sensitive and ordinal, so "GRP" falls through to the GRP default,
            // as does any unknown or null goal.
            if (string.Compare(goal, "grp") == 0)
            {
                cbGoals.SelectedIndex = (int)ConstraintGoals.GRP;
                return;
            }

            if (string.Compare(goal, "ins") == 0)
            {
                cbGoals.SelectedIndex = (int)ConstraintGoals.INS;
                return;
            }

            if (string.Compare(goal, "bud") == 0)
            {
                cbGoals.SelectedIndex = (int)ConstraintGoals.BUD;
                return;
            }

            cbGoals.SelectedIndex = (int)ConstraintGoals.GRP;
        }

        /// <summary>
        /// Una función que activa o desactiva los items de la lista
        /// </summary>
        private void SetEnabledListViewItems()
        {
            // This assumes listView exists; unlike the other helpers it has no null guard.
            var vItems = listView.Items.Cast<CheckboxPercentItem>();
            if (vItems.Count() == 0)
                return;

            foreach (CheckboxPercentItem item in vItems)
            {
                item.SetEnabled(enableCoefficients);
            }
        }

        /// <summary>
        /// Función que obtiene los objetos seleccionados
        /// </summary>
        /// <returns>Retorna una lista con los objetos seleccionados</returns>
        public List<object> GetCheckedObjects()
        {
            return listView.Items.Cast<CheckboxPercentItem>()
                            .Where(i => i.IsChecked())
                            .Select(i => i.GetObject())
                            .ToList();
        }

        /// <summary>
        /// Función que obtiene los coeficientes de los objetos seleccionados
        /// </summary>
        public Dictionary<object, decimal> GetCheckedObjectCoefs()
        {
            var checkedItems = listView.Items.Cast<CheckboxPercentItem>().Where(i => i.IsChecked());

            decimal sumPercentages = checkedItems.Sum(i => i.GetPercentage());
            // If coefficients are off, every checked object gets the mean of their percentages
            // instead of its own weight.
            decimal averagePercentage = sumPercentages / Math.Max(1, checkedItems.Count());

            // With coefficients on, weights are normalised to sum to 1, e.g. 30 and 10 become 0.75
            // and 0.25. A checked sum of 0 throws DivideByZeroException. Objects must be distinct,
            // or ToDictionary throws.
            return checkedItems.ToDictionary(i => i.GetObject(), i => enableCoefficients ?
                (i.GetPercentage() / sumPercentages)
                :
                averagePercentage);
        }

        public Tuple<bool, int> UseCoefs()
        {
            // The index follows the ConstraintGoals order. It is -1 while the ComboBox has never
            // been shown.
            int use = this.cbGoals.SelectedIndex;
            return Tuple.Create(this.enableCoefficients, use);
        }
        #endregion

        #region Events
        /// <summary>
        /// Evento que se ejecuta al hacer click sobre el botón seleccionar
        /// </summary>
        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            // If anything is unchecked, the button checks all; otherwise it clears all.
            selectAll = CheckIfHasUnselected();
            CheckAll(selectAll);
        }

        /// <summary>
        /// Evento que se ejecuta al hacer click sobre el botón enable coefs
        /// </summary>
        private void btnEnableCoefs_Click(object sender, RoutedEventArgs e)
        {
            enableCoefficients = !enableCoefficients;
            SetEnabledListView();
        }

        /// <summary>
        /// Evento que se ejecuta al presionar el botón equal percent
        /// </summary>
        private void btnEqualPercent_Click(object sender, RoutedEventArgs e)
        {
            /* Catches a bad call */
            if (listView == null)
                return;

            var vChecked = listView.Items.Cast<CheckboxPercentItem>().Where(i => i.IsChecked());
            if (vChecked.Count() == 0)
                return;

            // Only checked items are changed, each to an equal share, e.g. 3 checked gives
            // 0.333... each; unchecked items keep their old value.
            decimal vInsValue = 1.0M / (decimal)Math.Max(1, vChecked.Count());
            foreach (CheckboxPercentItem item in vChecked)
            {
                item.SetPercentage(vInsValue);
            }
        }
        #endregion
    }
}
