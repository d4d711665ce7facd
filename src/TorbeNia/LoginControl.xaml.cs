/*
 * A login form whose two boxes show placeholder text while empty: focus handlers clear the
 * placeholder on entry and restore it when the box is left empty. On confirm, the entered values
 * are copied into public properties, confirmation subscribers run, and then the hosting dialog
 * closes.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TorbeNia.Patcher_Handlers;
using Technewlogic.WpfDialogManagement.Contracts;

namespace TorbeNia 
{
    /// <summary>
    /// Interaction logic for LoginControl.xaml
    /// </summary>
    public partial class LoginControl : UserControl
    {
        /// <summary>
        /// Must be set before the confirm button is clicked, because confirming calls its Close.
        /// </summary>
        public IDialog Dialog { get; set; }

        /// <summary>
        /// Set only on confirm.
        /// </summary>
        public string Username { get; set; }
        public string Password { get; set; }

        public event Action OnConfirmation;

        public LoginControl()
        {
            InitializeComponent();
        }

        private void txtUsername_GotFocus(object sender, RoutedEventArgs e)
        {
            if (txtUsername.Text == "Username...")
            {
                txtUsername.Text = "";
            }
        }

        private void txtUsername_LostFocus(object sender, RoutedEventArgs e)
        {
            if (txtUsername.Text.Length == 0)
            {
                txtUsername.Text = "Username...";
            }
        }

        /// <summary>
        /// Typing exactly the placeholder text is read as empty on confirm.
        /// </summary>
        private void txtPassword_LostFocus(object sender, RoutedEventArgs e)
        {
            if (txtPassword.Password.Length == 0)
            {
                txtPassword.Password = "Password...";
            }
        }

        private void txtPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            if (txtPassword.Password == "Password...")
            {
                txtPassword.Password = "";
            }
        }

        private void btnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // A box left untouched still holds its placeholder, which is stored as an empty value.
            Username = txtUsername.Text == "Username..." ? "" : txtUsername.Text;
            Password = txtPassword.Password == "Password..." ? "" : txtPassword.Password;

            // Handlers run before the dialog closes, so they can read Username and Password while
            // the control is still shown.
            OnConfirmation?.Invoke();
            Dialog.Close();
        }
    }
}
