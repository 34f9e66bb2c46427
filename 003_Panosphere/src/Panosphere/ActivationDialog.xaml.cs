/*
 * Lets the user enter a serial number, activates the product through App.TryActivate and reports
 * the outcome in a message box. The Activate button stays disabled until the typed text normalizes
 * to a non-null serial number, so a click always passes a normalized value. Only a Success result
 * sets DialogResult to true, which is how the caller learns that activation worked.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ComponentOwl.Core.Services.Activation;

namespace CalneDor.Panosphere
{
	public partial class ActivationDialog : Window
	{
		public ActivationDialog()
		{
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			InitializeComponent();

			// Caps typing at 16 characters. The button starts disabled because no TextChanged has
			// fired yet.
			textBoxSerialNumber.MaxLength = 16;
			buttonActivate.IsEnabled = false;
		}

		private string SerialNumber
		{
			get { return ProductLicense.NormalizeSerialNumber(textBoxSerialNumber.Text); }
		}

		private void textBoxSerialNumber_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Runs on every keystroke; NormalizeSerialNumber returning null marks the current text
			// as unusable.
			buttonActivate.IsEnabled = SerialNumber != null;
		}

		private void buttonActivate_Click(object sender, RoutedEventArgs e)
		{
			Label label = new Label();
			label.Content = ResourceStringLoader.LookupString(12348);
			label.HorizontalAlignment = HorizontalAlignment.Center;
			label.VerticalAlignment = VerticalAlignment.Center;
			// The label is added to LayoutRoot before the activation call and removed again right
			// after it, within this same handler.
			LayoutRoot.Children.Add(label);

			ActivationResult result;
			string message;
			System.Windows.Forms.MessageBoxIcon icon;

			// A true return means the service gave a result code, which is mapped below to a
			// message and icon. A false return falls through to the single message in the else
			// branch.
			if (App.TryActivate(SerialNumber, out result))
			{
				switch (result)
				{
					case ActivationResult.ServerError:
						message = string.Format(ResourceStringLoader.LookupString(13233), Environment.NewLine);
						icon = System.Windows.Forms.MessageBoxIcon.Exclamation;
						break;
					case ActivationResult.Success:
						message = ResourceStringLoader.LookupString(12294);
						icon = System.Windows.Forms.MessageBoxIcon.Asterisk;
						break;
					case ActivationResult.InvalidSerialNumber:
						message = string.Format(ResourceStringLoader.LookupString(12400), Environment.NewLine);
						icon = System.Windows.Forms.MessageBoxIcon.Exclamation;
						break;
					case ActivationResult.SerialNumberBlocked:
						message = string.Format(ResourceStringLoader.LookupString(12432), Environment.NewLine);
						icon = System.Windows.Forms.MessageBoxIcon.Exclamation;
						break;
					case ActivationResult.ActivationLimitExceeded:
						message = string.Format(ResourceStringLoader.LookupString(13075), Environment.NewLine);
						icon = System.Windows.Forms.MessageBoxIcon.Exclamation;
						break;
					default:
						// Any result code not listed above is raised as an exception instead of
						// being shown to the user.
						throw new ApplicationException(string.Format(ResourceStringLoader.LookupString(12863), result));
				}
			}
			else
			{
				message = ResourceStringLoader.LookupString(12819);
				icon = System.Windows.Forms.MessageBoxIcon.Exclamation;
			}

			LayoutRoot.Children.Remove(label);

			System.Windows.Forms.MessageBox.Show(message, ResourceStringLoader.LookupString(12918), System.Windows.Forms.MessageBoxButtons.OK, icon);

			// Setting DialogResult closes the modal dialog. On any other outcome the dialog stays
			// open, so the user can correct the number and try again.
			if (result == ActivationResult.Success)
				DialogResult = true;
		}

		/// <summary>
		/// Lets the user move the borderless window by dragging the rectangle. DragMove is called
		/// only while the left button is down, which DragMove requires.
		/// </summary>
		private void Rectangle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
				DragMove();
		}

		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			Process.Start(ResourceStringLoader.LookupString(12877));
		}

		private void ESC_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
