/*
 * A progress window shows status text, a 0–100 progress value and completed phases as revealed
 * ellipses. Its update methods queue their work on the window's dispatcher, so they can be called
 * from other threads. Escape or the cancel button closes the window and stops the main window's
 * delayed job. Two multi-value converters turn a value/minimum/maximum triple into the end point
 * and large-arc flag of a circular arc 20 units across, starting at the top.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Shapes;

namespace CalneDor.Panosphere
{
	public partial class Preloader : Window
	{
		private MainWindow mainWindow;
		private IEnumerable<Ellipse> ellipses;

		public Preloader(MainWindow mainWindow)
		{
			this.mainWindow = mainWindow;
			this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			this.InitializeComponent();
			// This is a lazy query, so it is re-run over the current children on each
			// TotalProgress call.
			this.ellipses = LayoutRoot.Children.OfType<Ellipse>();
			this.KeyDown += (new KeyEventHandler(this.OnKeyDown));
		}

		private void OnKeyDown(object sender, KeyEventArgs e)
		{
			Key key = e.Key;
			if (key == Key.Escape)
			{
				this.Close();
				this.mainWindow.GetDelayedJob.Stop();
			}
		}

		private void OnCancelClick(object sender, RoutedEventArgs e)
		{
			this.Close();
			this.mainWindow.GetDelayedJob.Stop();
		}

		public void UpdateLabel(string text)
		{
			this.label.Dispatcher.BeginInvoke(new Action(delegate
			{
				this.label.Content = text;
			}), new object[0]);
		}

		public void ProgressBarValue(int value)
		{
			this.Dispatcher.BeginInvoke(new Action(delegate
			{
				this.progressTime.Value = value;
			}), new object[0]);
		}

		public void TotalProgress(int phasesCovered)
		{
			this.Dispatcher.BeginInvoke(new Action(delegate
			{
				// The first five ellipses are skipped; the ellipse at position 5+k is shown when k
				// < phasesCovered. For example, phasesCovered 2 reveals the sixth and seventh.
				// Ellipses are never hidden here.
				int index = 0;
				foreach (Ellipse ellipse in this.ellipses)
				{
					if (index < 5)
					{
						index++;
					}
					else if (index < phasesCovered + 5)
					{
						ellipse.Visibility = Visibility.Visible;
						index++;
					}
					else
					{
						break;
					}
				}
			}), new object[0]);
		}

		private void OnWindowLoaded(object sender, RoutedEventArgs e)
		{
			this.progressTime.Minimum = 0.0;
			this.progressTime.Maximum = 100.0;
			this.progressTime.Value = 0.0;
		}
	}
}

namespace CalneDor.Panosphere
{
	public class ValueMinMaxToIsLargeArcConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			double value = (double)values[0];
			double minimum = (double)values[1];
			double maximum = (double)values[2];
			// The arc counts as large once the value spans at least half the range. For example,
			// with 0–100 and value 50, 100 >= 100 gives true.
			return (value * 2.0) >= (maximum - minimum);
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}

namespace CalneDor.Panosphere
{
	public class ValueMinMaxToPointConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			double value = (double)values[0];
			double minimum = (double)values[1];
			double maximum = (double)values[2];
			double angle = value / (maximum - minimum) * 360.0;
			// At a full 360 degrees the end point would equal the start point and no arc would be
			// drawn.
			if (angle == 360.0)
				angle = 359.999;
			// Subtracting 90 starts the sweep at the top, since screen y grows downward. For
			// example, 25 of 0–100 gives 90 degrees, then 0 radians, then the point (20, 10).
			double radians = (angle - 90.0) * (Math.PI / 180.0);
			double x = 10.0 + 10.0 * Math.Cos(radians);
			double y = 10.0 + 10.0 * Math.Sin(radians);
			return new Point(x, y);
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
