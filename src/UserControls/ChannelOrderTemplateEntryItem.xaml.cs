/*
 * A WPF row control that edits one channel order template: a date, a type picked from a combo box,
 * and a file that is either browsed from disk or carried over from a stored template. Initialize
 * fills the row from a DTO or clears it, and browsing records a pending path that takes precedence
 * over the stored name and bytes. TryGetTemplateFile and TryGetState read that pending file from
 * disk only when they are called. The delete and view buttons just raise events for the host to
 * handle.
 */
using CampaignEditor.Helpers;
using CampaignEditor.Orders.Models;
using Database.DTOs.ChannelTemplateDTO;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace CampaignEditor.UserControls
{
    public partial class ChannelOrderTemplateEntryItem : UserControl
    {
        /// <summary>
        /// Set only by the browse handler; while non-empty it overrides the stored file in both Try
        /// methods.
        /// </summary>
        private string _selectedFilePath = string.Empty;
        private string _storedFileName = string.Empty;
        /// <summary>
        /// Kept non-null by the initializer and by Initialize, so the Length checks below never
        /// meet a null array.
        /// </summary>
        private byte[] _storedFileData = Array.Empty<byte>();

        public event EventHandler DeleteClicked;
        public event EventHandler ViewClicked;

        public ChannelOrderTemplateEntryItem()
        {
            InitializeComponent();
        }

        public int? TemplateId { get; private set; }

        public void Initialize(ChannelTemplateDTO template = null)
        {
            if (template == null)
            {
                TemplateId = null;
                _selectedFilePath = string.Empty;
                _storedFileName = string.Empty;
                _storedFileData = Array.Empty<byte>();
                tbFilePath.Text = string.Empty;
                dpTemplateDate.SelectedDate = null;
                SelectTemplateType("month");
                return;
            }

            TemplateId = template.id;
            // Loading a template discards any pending browsed path, so the stored file is used
            // until the user browses again.
            _selectedFilePath = string.Empty;
            _storedFileName = template.filename ?? string.Empty;
            _storedFileData = template.filedata ?? Array.Empty<byte>();
            tbFilePath.Text = _storedFileName;
            // The date becomes a DateTime at midnight for the date picker.
            dpTemplateDate.SelectedDate = template.templatedate.ToDateTime(TimeOnly.MinValue);
            SelectTemplateType(template.templatetype);
        }

        /// <summary>
        /// Stored bytes alone count as a value, even when the path text box has been emptied.
        /// </summary>
        public bool HasAnyValue()
        {
            return dpTemplateDate.SelectedDate.HasValue ||
                   !string.IsNullOrWhiteSpace(tbFilePath.Text) ||
                   _storedFileData.Length > 0;
        }

        /// <summary>
        /// Order of precedence: the browsed path, then the stored file (name and bytes both
        /// required), otherwise false with a message. A browsed file is read again on every call.
        /// </summary>
        public bool TryGetTemplateFile(out string fileName, out byte[] fileData, out string validationMessage)
        {
            fileName = string.Empty;
            fileData = Array.Empty<byte>();
            validationMessage = string.Empty;

            if (!string.IsNullOrWhiteSpace(_selectedFilePath))
            {
                if (!File.Exists(_selectedFilePath))
                {
                    validationMessage = $"Template file was not found:\n{_selectedFilePath}";
                    return false;
                }

                fileName = Path.GetFileName(_selectedFilePath);
                fileData = File.ReadAllBytes(_selectedFilePath);
                return true;
            }

            if (!string.IsNullOrWhiteSpace(_storedFileName) && _storedFileData.Length > 0)
            {
                fileName = _storedFileName;
                fileData = _storedFileData;
                return true;
            }

            validationMessage = "No template file is available for this row.";
            return false;
        }

        /// <summary>
        /// A false return means the row is blank and can be skipped. A true return with a message
        /// is a validation error and leaves state at its defaults. A true return with no message
        /// means state is filled.
        /// </summary>
        public bool TryGetState(out OrderTemplateEditorRowState state, out string validationMessage)
        {
            state = new OrderTemplateEditorRowState();
            validationMessage = string.Empty;

            if (!HasAnyValue())
                return false;

            if (!dpTemplateDate.SelectedDate.HasValue)
            {
                validationMessage = "Every populated template row must have a date.";
                return true;
            }

            string fileName;
            byte[] fileData;

            if (!string.IsNullOrWhiteSpace(_selectedFilePath))
            {
                if (!File.Exists(_selectedFilePath))
                {
                    validationMessage = $"Template file was not found:\n{_selectedFilePath}";
                    return true;
                }

                fileName = Path.GetFileName(_selectedFilePath);
                fileData = File.ReadAllBytes(_selectedFilePath);
            }
            else if (!string.IsNullOrWhiteSpace(_storedFileName) && _storedFileData.Length > 0)
            {
                fileName = _storedFileName;
                fileData = _storedFileData;
            }
            else
            {
                // A dated row with no file still yields a valid state, with an empty name and
                // empty data.
                fileName = string.Empty;
                fileData = Array.Empty<byte>();
            }

            state.TemplateId = TemplateId;
            state.FileName = fileName;
            state.FileData = fileData;
            // .Date drops any time part before the conversion to DateOnly.
            state.TemplateDate = DateOnly.FromDateTime(dpTemplateDate.SelectedDate.Value.Date);
            state.TemplateType = GetSelectedTemplateType();
            return true;
        }

        /// <summary>
        /// Lets the host set the id without touching the file or date fields.
        /// </summary>
        public void SetTemplateId(int templateId)
        {
            TemplateId = templateId;
        }

        /// <summary>
        /// Input is trimmed and lowercased, so " MONTH " matches "month". An unknown type falls back
        /// to the first combo item.
        /// </summary>
        private void SelectTemplateType(string templateType)
        {
            var normalized = string.IsNullOrWhiteSpace(templateType)
                ? "month"
                : templateType.Trim().ToLowerInvariant();

            // The match ignores case, so an item labelled "Month" also matches the normalized
            // "month".
            var item = cbTemplateType.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(comboBoxItem => string.Equals(comboBoxItem.Content?.ToString(), normalized, StringComparison.OrdinalIgnoreCase));

            cbTemplateType.SelectedItem = item ?? cbTemplateType.Items.OfType<ComboBoxItem>().FirstOrDefault();
        }

        private string GetSelectedTemplateType()
        {
            // Returns "month" when nothing is selected; the lowercasing keeps the result
            // consistent with SelectTemplateType.
            return (cbTemplateType.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Trim().ToLowerInvariant()
                   ?? "month";
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog file = new OpenFileDialog();
            file.Filter = "Excel Files (*.xlsx)|*.xlsx|All Files (*.*)|*.*";

            // Only the path is recorded here, and the text box shows just the file name; the bytes
            // are read later by the Try methods.
            if (DialogHelper.ShowDialog(file, this) == true)
            {
                _selectedFilePath = file.FileName;
                tbFilePath.Text = Path.GetFileName(file.FileName);
            }
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            // The event carries no data, so handlers identify the row through the sender.
            DeleteClicked?.Invoke(this, EventArgs.Empty);
        }

        private void btnView_Click(object sender, RoutedEventArgs e)
        {
            ViewClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
