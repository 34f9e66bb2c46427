/*
 * A modal prompt, centred on its owner, that asks whether to save the panorama. Save calls
 * MainWindow.SaveImage and returns true. Don't Save marks the panorama saved without saving it and
 * returns true. Cancel returns false, and Esc only closes the dialog.
 */
using System.Windows;
using System.Windows.Input;

namespace CalneDor.Panosphere
{
	public partial class WarningDialog : Window
	{
		private MainWindow mainWindow;

		public WarningDialog(MainWindow mainWindow)
		{
			this.mainWindow = mainWindow;
			this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			this.InitializeComponent();
		}

		private void OnDragAreaMouseDown(object sender, MouseButtonEventArgs e)
		{
			// DragMove works only while the left button is held down, so presses of other buttons
			// are ignored.
			if (e.LeftButton != MouseButtonState.Pressed)
				return;
			this.DragMove();
		}

		private void OnEscClick(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void OnSaveClick(object sender, RoutedEventArgs e)
		{
			this.mainWindow.SaveImage();
			this.DialogResult = true;
			this.Close();
		}

		private void OnCancelClick(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

		private void OnDontSaveClick(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			this.mainWindow.SetIsPanoramaSaved = true;
			this.Close();
		}
	}
}
