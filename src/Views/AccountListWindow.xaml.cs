/*
 * Code-behind that fills the account list from App.Database and handles the New, Edit, Delete and
 * Close buttons. Each change is made through a modal dialog or the database and is then followed
 * by LoadAccounts, so the list always shows the stored rows.
 */
using System.Linq;
using System.Windows;
using MyMailFinder.Models;

namespace MyMailFinder.Views
{
    /// <summary>
    /// Lists the email accounts (without the internal "manual@import" account) and opens
    /// AccountSettingsWindow to add or edit one. The list is reloaded after every change.
    /// </summary>
    public partial class AccountListWindow : Window
    {
        public AccountListWindow()
        {
            InitializeComponent();
            LoadAccounts();
        }

        private void LoadAccounts()
        {
            // A fresh list of new Account objects is assigned each time, so the previous selection
            // does not carry over after a change.
            lstAccounts.ItemsSource = App.Database.GetAccounts()
                .Where(a => a.EmailAddress != "manual@import")
                .ToList();
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the settings window closes, so the reload sees whatever it
            // saved; the reload also runs when nothing was saved.
            new AccountSettingsWindow { Owner = this }.ShowDialog();
            LoadAccounts();
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            // Without a selected account, Edit and Delete do nothing.
            if (lstAccounts.SelectedItem is not Account account) return;
            new AccountSettingsWindow { Owner = this, EditAccount = account }.ShowDialog();
            LoadAccounts();
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (lstAccounts.SelectedItem is not Account account) return;
            if (MessageBox.Show(
                    $"Konto {account.EmailAddress} löschen?\n\nAlle Emails dieses Kontos werden aus dem Archiv entfernt.",
                    "Konto löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // As AccountsAreInsertedUpdatedListedAndDeletedWithTheirMails shows, this also removes
            // the account's emails from the archive.
            App.Database.DeleteAccount(account.Id);
            LoadAccounts();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
