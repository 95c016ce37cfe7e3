/*
 * Code-behind for the login form. It copies the password box's text into the LoginViewModel in its
 * DataContext and clears the box when that model empties its password. It also focuses the user
 * name field once loaded and keeps the caret in step between the hidden and plain-text password
 * fields.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyviNor.Extensions;
using CyviNor.Modules.Login.ViewModels;

namespace CyviNor.Modules.Login.Views
{
	public partial class NotAuthorisedView : UserControl
	{
		public NotAuthorisedView()
		{
			Loaded += this.OnLoaded;
			InitializeComponent();
			// Hooks each new LoginViewModel that becomes the DataContext; a DataContext of any
			// other type is ignored.
			DataContextChanged += (_, e) =>
			{
				if (e.NewValue is LoginViewModel loginViewModel)
					loginViewModel.PropertyChanged += LoginViewModel_PropertyChanged;
			};
		}

		// The password box is not bound: empty it when the view model empties the password (after a login).
		private void LoginViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(LoginViewModel.Password) && string.IsNullOrEmpty(((LoginViewModel)sender).Password))
				this.Password.Clear();
		}


		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			this.SetFocusProperly();
		}

		private void SetFocusProperly()
		{
			// Focusable is forced on first, since Focus has no effect on a non-focusable element;
			// Keyboard.Focus then also gives it keyboard focus.
			this.UserName.Focusable = true;
			this.UserName.Focus();
			Keyboard.Focus(this.UserName);
		}

		private void Password_PasswordChanged(object sender, RoutedEventArgs e)
		{
			if (base.DataContext is LoginViewModel loginViewModel)
			{
				loginViewModel.Password = this.Password.Password;
			}
		}

		/// <summary>
		/// When IsShowPassword is true, the hidden box takes the plain-text field's caret index;
		/// otherwise the plain-text field takes the hidden box's.
		/// </summary>
		private void ShowPassword_GotFocus(object sender, RoutedEventArgs e)
		{
			LoginViewModel loginViewModel = base.DataContext as LoginViewModel;
			if (loginViewModel != null)
			{
				if (loginViewModel.IsShowPassword)
				{
					this.Password.SetCaretPosition(this.PasswordClear.CaretIndex);
					return;
				}
				this.PasswordClear.CaretIndex = this.Password.GetCaretPosition();
			}
		}
	}
}
