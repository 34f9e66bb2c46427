/*
 * Window that shows a bug report text, which is generated from an exception passed in and placed
 * in its text box.
 */
using System;
using System.Windows;
using ComponentOwl.Core;
using ComponentOwl.Core.Services.Feedback;

namespace CalneDor.Panosphere
{
	/// <summary>
	/// Interaction logic for BugReportDialog.xaml
	/// </summary>
	public partial class BugReportDialog : Window
	{
		public BugReportDialog()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Chaining to this() runs InitializeComponent first, so textBoxBugReport exists before the
		/// report text is assigned.
		/// </summary>
		public BugReportDialog(Exception exception) : this()
		{
			Checks.CheckNotNull(exception, "exception");

			this.textBoxBugReport.Text = FeedbackService.GetBugReport(exception);
		}
	}
}
