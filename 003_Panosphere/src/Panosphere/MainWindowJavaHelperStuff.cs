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
			double num1 = (double)values[0];
			double num2 = (double)values[1];
			double num3 = (double)values[2];
			return (num1 * 2.0) >= (num3 - num2);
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
			double num1 = (double)values[0];
			double num2 = (double)values[1];
			double num3 = (double)values[2];
			double num4 = num1 / (num3 - num2) * 360.0;
			if (num4 == 360.0)
				num4 = 359.999;
			double d = (num4 - 90.0) * (Math.PI / 180.0);
			double num5 = 10.0 + 10.0 * Math.Cos(d);
			double num6 = 10.0 + 10.0 * Math.Sin(d);
			return new Point(num5, num6);
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}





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
