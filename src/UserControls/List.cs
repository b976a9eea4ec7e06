using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor.UserControls
{
    /// <summary>
    /// A list box whose last item is an add button. A click on it puts a new row, of the type of
    /// the row given to Initialize, just before the button.
    /// </summary>
    public class List : ListBox
    {
        private readonly Button _btnAdd = new Button { Content = "+" };
        private Type? _rowType;

        public event EventHandler? BtnAddClicked;

        public List()
        {
            _btnAdd.Click += btnAdd_Click;
            SizeChanged += (sender, e) => ResizeItems(Items);
        }

        /// <summary>
        /// The list then holds objToAdd as its only row, followed by the add button.
        /// </summary>
        public void Initialize(object objToAdd)
        {
            _rowType = objToAdd.GetType();
            Items.Clear();
            Items.Add(objToAdd);
            Items.Add(_btnAdd);
            ResizeItems(Items);
        }

        /// <summary>
        /// The rows, without the add button.
        /// </summary>
        public IEnumerable<object> GetItems()
        {
            return Items.Cast<object>().Where(item => item != _btnAdd).ToList();
        }

        /// <summary>
        /// Each row takes the width of the list, less room for the vertical scroll bar.
        /// </summary>
        public void ResizeItems(ItemCollection items)
        {
            double width = ActualWidth - SystemParameters.VerticalScrollBarWidth - 12;
            if (width <= 0)
                return;

            foreach (var row in items.OfType<FrameworkElement>())
                row.Width = width;
        }

        protected virtual void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            Items.Insert(Items.Count - 1, Activator.CreateInstance(_rowType!));
            ResizeItems(Items);
            BtnAddClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
