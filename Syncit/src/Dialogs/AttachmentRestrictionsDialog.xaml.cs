/*
 * The constructor edits the result of Clone(), so the caller reads the outcome from
 * AttachmentRestrictionSettings after OK rather than from its own object. The combo box lists the
 * active restrictions, each paired with its display text, and the date picker is limited to dates
 * from today through maxExpire. OnOkClick writes back only the values that are set, then closes
 * the dialog with a true result.
 */
namespace Syncit
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    using Gallerel.Sync.Common;

    using Syncit.ViewModel;

    /// <summary>
    /// Who may open the sent links, and until when (not later than the server's maximum). OK
    /// leaves the choice in AttachmentRestrictionSettings (a copy of the settings passed in).
    /// </summary>
    public partial class AttachmentRestrictionsDialog : Window
    {
        public AttachmentRestrictionsDialog(AttachmentRestrictionSettings attachmentRestrictionSettings, DateTime maxExpire)
        {
            InitializeComponent();
            AttachmentRestrictionSettings = attachmentRestrictionSettings.Clone();
            // Distinct keeps each restriction to one entry. OnOkClick casts SelectedValue back to
            // AttachmentRestriction, so the enum key, not the text, must be the item's value.
            RestrictionComboBox.ItemsSource = AttachmentRestrictionSettings.GetActiveAttachmentRestrictionNames()
                .Distinct()
                .Select(restriction => new KeyValuePair<AttachmentRestriction, string>(restriction, EmailFilesViewModel.AttachmentRestrictionsToCanText(restriction)))
                .ToList();
            RestrictionComboBox.SelectedValue = AttachmentRestrictionSettings.AttachmentRestriction;
            // A disabled control still shows the current value, which OnOkClick writes back
            // unchanged.
            RestrictionComboBox.IsEnabled = AttachmentRestrictionSettings.IsAclEnabled;
            ExpireDatePicker.SelectedDate = AttachmentRestrictionSettings.Expire;
            ExpireDatePicker.DisplayDateStart = DateTime.Today;
            ExpireDatePicker.DisplayDateEnd = maxExpire;
            ExpireDatePicker.IsEnabled = AttachmentRestrictionSettings.IsExpiryLinkEnabled;
        }

        public AttachmentRestrictionSettings AttachmentRestrictionSettings { get; private set; }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            if (RestrictionComboBox.SelectedValue != null)
            {
                AttachmentRestrictionSettings.AttachmentRestriction = (AttachmentRestriction)RestrictionComboBox.SelectedValue;
            }

            // A cleared date keeps the earlier Expire rather than removing it.
            if (ExpireDatePicker.SelectedDate.HasValue)
            {
                AttachmentRestrictionSettings.Expire = ExpireDatePicker.SelectedDate.Value;
            }

            DialogResult = true;
        }
    }
}
