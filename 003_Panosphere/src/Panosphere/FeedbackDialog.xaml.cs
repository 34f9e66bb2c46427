/*
 * Collects a message from the user, optionally with an exception, and sends them through
 * App.ReportFault. Send is enabled once there is an exception or non-empty text, and Details opens
 * a BugReportDialog for the exception. When a send fails, the user is asked whether to retry, and
 * the loop repeats until the send succeeds or the user stops.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalneDor.Panosphere
{
	public partial class FeedbackDialog : Window
	{
		private Exception _exception;
		private bool _isCrash;

		/// <summary>
		/// Without an exception, Details stays disabled and Send waits for typed text.
		/// </summary>
		public FeedbackDialog()
			: this(null, false)
		{
		}

		public FeedbackDialog(Exception exception, bool isCrash)
		{
			InitializeComponent();
			WindowStartupLocation = WindowStartupLocation.CenterOwner;

			_exception = exception;
			_isCrash = isCrash;

			buttonDetails.IsEnabled = _exception != null;
			UpdateSendButton();
		}

		private void buttonDetails_Click(object sender, RoutedEventArgs e)
		{
			BugReportDialog dialog = new BugReportDialog(_exception);
			dialog.Owner = this;
			dialog.ShowDialog();
		}

		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			UpdateSendButton();
		}

		private void UpdateSendButton()
		{
			buttonSend.IsEnabled = _exception != null || !string.IsNullOrEmpty(TextBox.Text);
		}

		private void Rectangle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
				DragMove();
		}

		private void ESC_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void buttonSend_Click(object sender, RoutedEventArgs e)
		{
			bool retry = false;

			do
			{
				MessageBoxResult result;

				// Each pass sends the current text again.
				if (App.ReportFault(TextBox.Text, _exception, _isCrash))
				{
					result = MessageBox.Show(
						App.Localization.Translate(ResourceStringLoader.LookupString(13627), ResourceStringLoader.LookupString(13571)),
						ResourceStringLoader.LookupString(13586),
						MessageBoxButton.OK,
						MessageBoxImage.Asterisk);
					retry = false;
				}
				else
				{
					result = MessageBox.Show(
						string.Format(App.Localization.Translate(ResourceStringLoader.LookupString(13675), ResourceStringLoader.LookupString(13571)), Environment.NewLine),
						App.Localization.Translate(ResourceStringLoader.LookupString(13586), ResourceStringLoader.LookupString(13571)),
						MessageBoxButton.YesNoCancel,
						MessageBoxImage.Exclamation);
				}

				// OK comes only from the success box and closes the dialog. Yes sends again. No
				// sets DialogResult to false, which ends the dialog. Cancel returns with the
				// dialog still open, so the text can be edited.
				switch (result)
				{
					case MessageBoxResult.OK:
						Close();
						break;
					case MessageBoxResult.Yes:
						retry = true;
						break;
					case MessageBoxResult.No:
						DialogResult = false;
						return;
					case MessageBoxResult.Cancel:
						return;
				}
			}
			while (retry);
		}
	}
}
