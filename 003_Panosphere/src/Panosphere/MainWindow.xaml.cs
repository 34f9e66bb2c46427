/*
 * Lets the user pick or drop image files, stitches them into a cylindrical panorama preview, and
 * saves the result in a chosen image format. A DelayedJob starts and stops each SharpStitchJob,
 * and the job calls back from its worker for preview scale, progress, stop polling and completion.
 * Each callback is sent to the UI dispatcher before it touches controls. The mosaic from a
 * finished job is kept for the next render, so slider zoom changes only re-render. A fresh load
 * clears it, and the next render then fits the image to the viewer. An unsaved-result flag decides
 * whether Open and close show a warning dialog first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using ComponentOwl.Core.Jobs;
using CalneDor.Core.Common;
using CalneDor.Core.Imaging.Commands;
using CalneDor.Core.Imaging.Data;
using CalneDor.Core.Imaging.Metadata;
using CalneDor.Core.Pictures;
using CalneDor.SharpStitch;

namespace CalneDor.Panosphere
{
	/// <summary>Reprezentuje dialogové okno hlavního formuláře.</summary>
	public sealed partial class MainWindow : System.Windows.Window
	{
		/// <summary>
		/// Input for the stitch job. A new collection replaces it on every load. It is null until
		/// the first load, and slider_ValueChanged checks that before restarting a job.
		/// </summary>
		private PictureItemCollection pictures;
		/// <summary>
		/// Current job. StartSharpStitchJob sets it, and JobFinished clears it to null after
		/// detaching its handlers.
		/// </summary>
		private SharpStitchJob sharp_job;
		/// <summary>
		/// Mosaic from the last finished job, which the next job receives instead of a new one. A
		/// new load sets it to null, which also makes GetPreviewSize fit the preview to the viewer.
		/// </summary>
		private Mosaic actual_mosaic;
		/// <summary>
		/// Progress dialog. ShowPreloader creates it, ShowProgress updates it, and JobFinished
		/// closes it.
		/// </summary>
		private Preloader pre;
		/// <summary>
		/// Helper thread started for each job and aborted by JobFinished on success or error.
		/// </summary>
		private Thread thread;
		/// <summary>
		/// Rendered result owned by this window. DisposePicture releases it before a replacement
		/// and on close. SaveImage writes it directly or through a converted clone.
		/// </summary>
		private Picture panorama;
		/// <summary>
		/// Starts true, so with no result Open and close skip the warning dialog. Only a successful
		/// render sets it false, until a save or a failed render.
		/// </summary>
		private bool is_panorama_saved_before_closing = true;
		private const float gentleness = 72.0F;
		private const float jitter = 12.0F;
		/// <summary>
		/// Preview scale bounds, where 1 is 100 %. The slider percent is divided by 100 and clamped
		/// to these.
		/// </summary>
		private double zoom_max = 1;
		private double zoom_min = 0.1;
		/// <summary>
		/// Set while GetPreviewSize writes the slider, so the resulting ValueChanged does not
		/// restart the job that asked.
		/// </summary>
		private bool blockPreviewSizeCalculation;
		/// <summary>
		/// Hover flags for the storyboards below. mouseClick is true while the pointer is over
		/// Open, Save or the slider area, and it suppresses the show-buttons animation. mouseIn
		/// marks a return from a button, so the next window enter only resets it. mouseLeftSlider
		/// marks leaving the slider itself, so re-entering the area around it does not replay the
		/// show-slider animation.
		/// </summary>
		private bool mouseIn;
		private bool mouseClick = false;
		private bool mouseLeftSlider;
		//---
		private const int FormTabIndex = 32;
		/// <summary>
		/// Keys under which App.Config keeps the last open folder, last save folder and last save
		/// filter index between runs.
		/// </summary>
		private const string MainFormRegName = "MainForm";
		private const string MainFormLastDirectoryOpenRegName = "MainForm.LastDirectoryOpen";
		private const string MainFormLastDirectorySaveImageRegName = "MainForm.LastDirectorySave";
		private const string MainFormLastFilterIndexSaveImageRegName = "MainForm.LastFilterIndexSave";
		/// <summary>
		/// Drawn onto the panorama at the first save while App.IsUnlicensed.
		/// </summary>
		private static readonly string watermarkText = "PANORAMA-TOOLS.EXAMPLE" + Environment.NewLine + "CONSUMER FRIENDLY";
		//---
		private readonly DelayedJob delayedJobSharpStitch = new DelayedJob();

		public DelayedJob GetDelayedJob
		{
			get { return delayedJobSharpStitch; }
		}

		/// <summary>
		/// Write-only. Lets other code set the unsaved-result flag that gates the warning in
		/// Open_Click and ESC_Click.
		/// </summary>
		public bool SetIsPanoramaSaved
		{
			set { is_panorama_saved_before_closing = value; }
		}

		/// <summary>
		/// Must run before any Start, which the constructor ensures. After this, Start and Stop on
		/// the DelayedJob reach the two handlers below.
		/// </summary>
		private void InitializeSharpStitchJob()
		{
			delayedJobSharpStitch.StartJob += StartSharpStitchJob;
			delayedJobSharpStitch.StopJob += StopSharpStitchJob;
		}

		/// <summary>
		/// Called after each load and on slider changes. The DelayedJob then calls
		/// StartSharpStitchJob and keeps the job it returns.
		/// </summary>
		private void StartNewProgressAfterValueChange()
		{
			delayedJobSharpStitch.Start();
		}

		private void StopProcess()
		{
			delayedJobSharpStitch.Stop();
		}

		/// <summary>
		/// Uses the kept mosaic, or a new rotation-based one after a fresh load. It then queues the
		/// progress dialog, starts the helper thread, wires the four callbacks and starts an
		/// asynchronous render with horizontal cylindrical projection.
		/// </summary>
		private Job StartSharpStitchJob(object sender)
		{
			Mosaic mosaic = (actual_mosaic != null) ? actual_mosaic :
				new Mosaic(new MosaicOptions(TransformType.Rotation));
			// queued before the job starts, so that the preloader exists before its first progress
			this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new PreloaderDelegate(ShowPreloader));
			// Background STA thread that runs its own dispatcher loop. Being a background thread,
			// it does not keep the process alive.
			thread = new Thread(HelpThread);
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();

			SharpStitchJobData data = new SharpStitchJobData();
			data.RendererData.ProjectionSettings.ProjectionType = ProjectionType.CylindricalHorizontal;
			sharp_job = new SharpStitchJob(mosaic);
			sharp_job.InputItems = new ReadOnlyPictureItemCollection(pictures);
			sharp_job.Mode = SharpStitchJobMode.Rendering;
			// All four handlers are detached again in JobFinished before sharp_job is cleared.
			sharp_job.GetPreviewSize += GetPreviewSize;
			sharp_job.ShowProgress += ShowProgress;
			sharp_job.CheckStopEvent += CheckStop;
			sharp_job.Finished += JobFinished;
			sharp_job.StartAsync(data);

			return sharp_job;
		}

		/// <summary>
		/// Only a running job is told to stop.
		/// </summary>
		private void StopSharpStitchJob(Object sender, EventArgs e)
		{
			if (sharp_job.IsRunning)
			{
				sharp_job.Stop();
			}
		}

		/// <summary>
		/// Called from the job's worker. It uses synchronous Invoke because the value comes from UI
		/// controls. With no mosaic it fits the image: a 800x600 viewer and a 4000x1000 panorama
		/// give min(0.2, 0.6) = 0.2, which lies inside [0.1, 1], so the slider shows 20 without a
		/// restart. With a mosaic it uses the slider: 150 gives 1.5, clamped to 1.
		/// </summary>
		private PreviewSize GetPreviewSize(System.Drawing.Size size)
		{
			double scale;

			if (!this.Dispatcher.CheckAccess())
			{
				return (PreviewSize)this.Dispatcher.Invoke(new GetPreviewSizeDelegate(GetPreviewSize), size);
			}
			if (actual_mosaic == null)
			{
				scale = Math.Min((double) scrollViewImage.ActualWidth / size.Width,
					(double) scrollViewImage.ActualHeight / size.Height);
				scale = Math.Min(Math.Max(scale, zoom_min), zoom_max);
				blockPreviewSizeCalculation = true;
				slider.Value = Math.Min(Math.Max((int) Math.Round(scale * 100), slider.Minimum), slider.Maximum);
				blockPreviewSizeCalculation = false;
			}
			else
			{
				scale = Math.Min(Math.Max(slider.Value / 100, zoom_min), zoom_max);
			}
			return new PreviewSize(scale);
		}

		/// <summary>
		/// BeginInvoke, so the worker does not wait for the UI. The cast expects the
		/// stitch-specific event arguments.
		/// </summary>
		private void ShowProgress(object job, ShowProgressEventArgs e)
		{
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.BeginInvoke(new ShowProgressEventHandler(ShowProgress), job, e);
				return;
			}
			SharpStitchShowProgressEventArgs ge = (SharpStitchShowProgressEventArgs) e;
			pre.UpdateLabel(ge.Message);
			pre.ProgressBarValue(ge.Percentage);
			pre.TotalProgress(ge.PhasesCovered);
		}

		/// <summary>
		/// Marshalled synchronously. On the UI thread the answer is false.
		/// </summary>
		private Boolean CheckStop()
		{
			if (!this.Dispatcher.CheckAccess())
			{
				return (Boolean) this.Dispatcher.Invoke(new CheckStopDelegate(CheckStop));
			}
			return false;
		}

		/// <summary>
		/// Runs on the UI thread and clears the displayed image whatever the result. Every outcome
		/// ends by detaching the handlers and keeping the job's mosaic.
		/// </summary>
		private void JobFinished(object job, ShowProgressEventArgs e)
		{
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.BeginInvoke(new ShowProgressEventHandler(JobFinished), job, e);
				return;
			}
			ImageControl.Source = null;
			switch (e.Result.Type)
			{
				case JobResultType.Succeeded:
					DisposePicture();
					// The first output item is the panorama. The previous one was disposed just
					// before.
					panorama = sharp_job.OutputItems[0].Picture;
					ImageControl.Source = Convert.ToBitmapSource(panorama.ToBitmap());
					// Sizes the image control to the panorama's pixel size, so the scroll viewer
					// covers the whole preview.
					ImageControl.Height = panorama.Size.Height;
					ImageControl.Width = panorama.Size.Width;
					is_panorama_saved_before_closing = false;
					Save.Visibility = Visibility.Visible;
					DisplaySliderText(ImageControl.Width.ToString() + " x ", ImageControl.Height.ToString() + ResourceStringLoader.LookupString(13368), Math.Round(slider.Value).ToString());
					pre.Close();                
					thread.Abort(); //Konzistentní stav nemusí zobraz
		            break;
				// A cancelled job changes nothing further.
				case JobResultType.Cancelled:
					break;
				default:
					// An error that carries an exception goes to the feedback dialog. Any other
					// non-success result goes to a plain message box.
					if (e.Result.Type == JobResultType.Error && e.Result.Exception != null)
					{
						pre.Close();
		                thread.Abort();
			            FeedbackDialog ad = new FeedbackDialog(e.Result.Exception, false);
			            ad.Owner = this;
			            ad.ShowDialog();
                        DisplaySliderText("", "", "0");				        				
						// After a failed render, Open and close no longer warn about unsaved work.
						is_panorama_saved_before_closing = true;
						break;
					}
					pre.Close();
		            thread.Abort(); //Konzistentní stav nemusí zobraz
					MessageBox.Show(this, String.Format("Error: {0} - {1}", e.Result.Type, e.Result.Message));
					DisplaySliderText("", "", "0");
					is_panorama_saved_before_closing = true;
					break;
			}
			sharp_job.GetPreviewSize -= GetPreviewSize;
			sharp_job.ShowProgress -= ShowProgress;
			sharp_job.CheckStopEvent -= CheckStop;
			sharp_job.Finished -= JobFinished;
			// Kept even after failure or cancel, and passed to the next job.
			actual_mosaic = sharp_job.Mosaic;
			sharp_job = null;
		}

		/// <summary>
		/// Body of the helper thread: a dispatcher loop that runs until the thread is aborted.
		/// </summary>
		private void HelpThread()
		{
			System.Windows.Threading.Dispatcher.Run();
		}

		/// <summary>
		/// Runs on the UI dispatcher. ShowDialog blocks here but runs a message loop, so progress
		/// callbacks queued by BeginInvoke still arrive.
		/// </summary>
		public void ShowPreloader()
		{
			pre = new Preloader(this);
			pre.Owner = this;
			pre.ShowDialog();
		}

		/// <summary>
		/// Also resets watermark_added, so the next panorama gets its own watermark when saved.
		/// </summary>
		private void DisposePicture()
		{
			if (panorama == null)
			{
				return;
			}
			panorama.Dispose();
			watermark_added = false;
		}

		//--SaveImage--
		public void SaveImage()
		{
			// Offers a save dialog limited to seven formats, with PNG preselected the first time.
			// The chosen entry in sif decides the format and the bit depth of the saved picture.
			if (ImageControl == null)
			{
				return;
			}
			StringBuilder sb = new StringBuilder();
			int selIndex = 0;
			// List order equals filter order, so the 1-based FilterIndex minus 1 indexes sif.
			var sif = new List<ExtensionItem>(Picture.ExtensionItemsSave.Count);
			foreach (ExtensionItem item in Picture.ExtensionItemsSave)
			{
				switch (item.Format)
				{
					case SupportedImageFormat.Jpeg:
					case SupportedImageFormat.Hdr:
					case SupportedImageFormat.Targa:
					case SupportedImageFormat.Tiff:
					case SupportedImageFormat.Exr:
					case SupportedImageFormat.Png:
					case SupportedImageFormat.Bmp:
						sif.Add(item);
						break;
				}
			}

			for (int i = 0; i < sif.Count; i++)
			{
				ExtensionItem item = sif[i];
				if (item.Format == SupportedImageFormat.Png)
				{
					selIndex = i;
				}
				// Each extension gets a leading '*', and they are joined by ';'. One entry adds
				// "Name (patterns)|patterns|".
				string patterns = "*" + string.Join(";*", item.Extensions);
				sb.AppendFormat("{0} ({1})|{1}|", item.Name, patterns);
			}
			sb.Remove(sb.Length - 1, 1); //Smaže '|'

			//---
			string folderPath = App.Config.GetValue(MainFormLastDirectorySaveImageRegName, string.Empty);
			// Default is selIndex + 1 because FilterIndex counts from 1.
			int lastUsedFilterIndex = App.Config.GetValue(MainFormLastFilterIndexSaveImageRegName, selIndex + 1);
			SaveFileDialog sfd = new SaveFileDialog();
			sfd.AddExtension = true;
			sfd.DereferenceLinks = true;
			sfd.Filter = sb.ToString();
			sfd.FilterIndex = lastUsedFilterIndex;
			try
			{
				if (folderPath.Length != 0 && Directory.Exists(folderPath))
				{
					sfd.InitialDirectory = folderPath;
				}
			}
			catch (ArgumentException)
			{
			}
			sfd.OverwritePrompt = true;
			sfd.RestoreDirectory = true;
			if (sfd.ShowDialog().GetValueOrDefault() == true) //Modální dialog
			{
				//---            
				string fileName = sfd.FileName;
				int filterInd = sfd.FilterIndex;
				App.Config.SetValue(MainFormLastDirectorySaveImageRegName, Path.GetDirectoryName(fileName));
				App.Config.SetValue(MainFormLastFilterIndexSaveImageRegName, filterInd);
				string fn = sfd.FileName;
				ExtensionItem selectedItemType = sif[filterInd - 1];
				// Formats whose bit depths include 8-bit save the panorama itself. Others save a
				// clone converted to 8-bit for JPEG or 32-bit otherwise, which leaves the panorama
				// unchanged.
				bool create_new_picture = ((selectedItemType.BitDepths & SupportedBitDepths.Bpp8) == SupportedBitDepths.Bpp8) ? false : true;
				// The watermark is drawn into the panorama itself. The flag keeps repeated saves
				// from stamping it twice.
				if (App.IsUnlicensed && !watermark_added)
				{
					WatermarkPainter.AddWatermark(panorama, watermarkText);
					watermark_added = true;
				}
				Picture pic;
				if (create_new_picture)
				{
					pic = (Picture) panorama.Clone();
					if (selectedItemType.Format == SupportedImageFormat.Jpeg)
					{
						pic.ChangeBitDepth(BitDepth.Bpp8);
					}
					else
					{
						pic.ChangeBitDepth(BitDepth.Bpp32);
					}
				}
				else
				{
					pic = panorama;
				}
				pic.SaveImage(fn, selectedItemType.Format);
				// Only the clone is disposed. The panorama stays for further saves.
				if (create_new_picture)
				{
					pic.Dispose();
				}
				is_panorama_saved_before_closing = true;
			}
		}

		private void Save_Click(object sender, EventArgs e)
		{
			SaveImage();
		}
		//--Konec SaveImage--

		//--LoadImages--
		private void LoadImages(int mode, string[] file_names)
		{
            // Mode 0 shows an open dialog. Any other mode loads file_names from a drop. Both paths
            // stop the current job, clear the mosaic and start a new render.
            var formats = new StringBuilder();
			var allPatterns = new List<string>();
			foreach (ExtensionItem ei in Picture.ExtensionItemsLoad)
			{
				foreach (string ext in ei.Extensions)
				{
					allPatterns.Add("*" + ext);
				}
			}
			// The first entry combines every load pattern, and FilterIndex 1 selects it.
			// Per-format entries follow, and a catch-all for all files comes last.
			formats.AppendFormat("{0} ({1})|{1}|", App.Localization.Translate(ResourceStringLoader.LookupString(13405), "All supported files"),
				string.Join(";", allPatterns));
			//---
			foreach (ExtensionItem ei in Picture.ExtensionItemsLoad)
			{
				string patterns = "*" + string.Join(";*", ei.Extensions);
				formats.AppendFormat("{0} ({1})|{1}|", ei.Name, patterns);
			}
			formats.Append(string.Format("{0}|*.*",
				App.Localization.Translate("All files", "All supported files")));
			//---
			if (mode == 0)
			{
				string folderPath = App.Config.GetValue(MainFormLastDirectoryOpenRegName, string.Empty);
				OpenFileDialog ofd = new OpenFileDialog();
				ofd.DereferenceLinks = true;
				ofd.Filter = formats.ToString();
				ofd.FilterIndex = 1;
				ofd.CheckFileExists = true;
				ofd.CheckPathExists = true;
				try
				{
					if (folderPath.Length != 0 && Directory.Exists(folderPath))
					{
						ofd.InitialDirectory = folderPath;
					}
				}
				catch (ArgumentException)
				{
				}
				ofd.Multiselect = true;
				ofd.RestoreDirectory = true;
				if (ofd.ShowDialog().GetValueOrDefault() == true) //Modální dialog
				{
					string fileName = ofd.FileName;
					// Remembers the folder of the first selected file.
					App.Config.SetValue(MainFormLastDirectoryOpenRegName, Path.GetDirectoryName(fileName));
					pictures = new PictureItemCollection();
					var loadOptions = new PictureLoadOptions();
					loadOptions.SetFast();
					foreach (string name in ofd.FileNames)
					{
						LoadImage(name, loadOptions);
					}
                    // The old job stops and the mosaic is dropped, so the new render aligns the
                    // new set and fits the zoom again.
                    StopProcess();
                    actual_mosaic = null;
                    Open_Copy.Visibility = Visibility.Hidden;
                    LabelDragAndDrop.Visibility = Visibility.Hidden;
                    StartNewProgressAfterValueChange();
				}
				return;
			}
			PictureLoadOptions pictureLoadOptions = new PictureLoadOptions();
			pictures = new PictureItemCollection();
			pictureLoadOptions.SetFast();
			foreach (string name in file_names)
			{
				LoadImage(name, pictureLoadOptions);
			}
			StopProcess();
			actual_mosaic = null;
			Open_Copy.Visibility = Visibility.Hidden;
			LabelDragAndDrop.Visibility = Visibility.Hidden;
			StartNewProgressAfterValueChange();
		}

		/// <summary>
		/// Dimensions come from file metadata. The file is decoded only when both width and height
		/// tags are missing, to read its size, and is then disposed. A file that cannot be decoded
		/// is reported and left out of the collection.
		/// </summary>
		private void LoadImage(string path, PictureLoadOptions pictureLoadOptions)
		{
			MetadataCollection mc = new MetadataCollection();
			MetadataService.LoadMetadata(path, ref mc);
			if (!(mc.ContainsTag(TagKey.ImageWidth) || mc.ContainsTag(TagKey.ImageHeight)))
			{
				Picture picture;
				try
				{
					picture = Picture.FromFile(path, BitDepth.Bpp32, System.Drawing.Size.Empty, pictureLoadOptions);
					mc.SetTag(new MetadataTag(TagKey.ImageWidth, picture.Width));
					mc.SetTag(new MetadataTag(TagKey.ImageHeight, picture.Height));
					picture.Dispose();
				}
				catch (PictureException)
				{
					MessageBox.Show(String.Format("Error: Cannot open the file \"{0}\".", path), "", MessageBoxButton.OK,
						MessageBoxImage.Hand);
					return;
				}
			}

			ImageBrowserItem image = new ImageBrowserItem(path, mc);
			PictureItem item = new PictureItem(image);
			pictures.Add(item);
		}

		//--Konec LoadImages--

		//--DragAndDrop--
		private void DragAndDrop(object sender, DragEventArgs e)
		{
			// A drop of files goes through LoadImages mode 1. Other data is ignored.
			bool available = e.Data.GetDataPresent(DataFormats.FileDrop);
			if (available)
			{
				string[] names = e.Data.GetData(DataFormats.FileDrop, true) as string[];
				LoadImages(1, names);
			}
		}
		//--Konec DragAndDrop--

		//--CreditForm--
		private void CreditFormClick(object sender, EventArgs e)
		{
			FeedbackDialog ad = new FeedbackDialog(null, false);
			ad.ShowDialog();
		}

		//--ActivationForm--
		private void ActivateForm(object sender, EventArgs e)
		{
			ActivationDialog activationForm = new ActivationDialog();
			if (activationForm.ShowDialog().GetValueOrDefault() == true)
			{
				ControlsEnable();
			}
		}

		/// <summary>
		/// Job handlers are wired before anything can start a job. Then the licensed title is set
		/// and the size and percent text is cleared.
		/// </summary>
		public MainWindow()
			: base()
		{
			InitializeComponent();
			InitializeSharpStitchJob();
			ControlsEnable();
			DisplaySliderText("", "", "0");
		}

		/// <summary>
		/// Stops the job first, then disposes the panorama.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			StopProcess();
			DisposePicture();
			base.OnClosed(e); // Událost volat nakonec a  OnClosed uvolnit GDI+ zdroje.
		}

		/// <summary>
		/// A user change of zoom re-renders at the new scale. Changes made by GetPreviewSize, or
		/// made before any load, are ignored.
		/// </summary>
		private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (blockPreviewSizeCalculation || pictures == null)
			{
				return;
			}
			StartNewProgressAfterValueChange();
		}

		private bool watermark_added;

		private void ControlsEnable()
		{
			if (!App.IsUnlicensed)
			{
				TitleName.Text = "PANOSPHERE PRO:";
			}
		}

		/// <summary>
		/// Draws the size and percent text as flattened path geometry into the Path elements
		/// resolution and percent. Width and height are joined into one string.
		/// </summary>
		public void DisplaySliderText(string width, string height, string percent)
		{
			// RESOLUTION TEXT
			var tfGeometry = new FormattedText(width + height, CultureInfo.GetCultureInfo("en-us"),
				FlowDirection.LeftToRight, new Typeface("Linzer White Sans-Bold"), 12, Brushes.Black);
			tfGeometry.SetFontWeight(FontWeights.Bold);

			Geometry geom = tfGeometry.BuildGeometry(new System.Windows.Point(0, 0));
			PathGeometry pathGeometry = geom.GetFlattenedPathGeometry();
			resolution.Data = pathGeometry;

			// PERCENT
			FormattedText tfpercent = new FormattedText(percent + " %", CultureInfo.GetCultureInfo("en-us"),
				FlowDirection.LeftToRight, new Typeface("Linzer White Sans-Bold"), 13, Brushes.Black);
			tfpercent.SetFontWeight(FontWeights.Bold);

			Geometry geompercent = tfpercent.BuildGeometry(new System.Windows.Point(0, 0));
			PathGeometry pathpercentageGeometry = geompercent.GetFlattenedPathGeometry();
			this.percent.Data = pathpercentageGeometry;
		}

		private void HomePageOpen(object sender, RoutedEventArgs e)
		{
			Process.Start("http://www.panorama-tools.example");
		}

		//---Akce tlačítek---
		public delegate void PreloaderDelegate();

		/// <summary>
		/// With an unsaved result, files are opened only after the warning dialog is confirmed.
		/// </summary>
		private void Open_Click(object sender, RoutedEventArgs e)
		{
			if (is_panorama_saved_before_closing)
			{
				LoadImages(0, null);
				return;
			}
			WarningDialog awarning = new WarningDialog(this);
			awarning.Owner = this;
			if (awarning.ShowDialog().GetValueOrDefault() == true)
			{
				LoadImages(0, null);
			}
		}

		private void Activation(object sender, RoutedEventArgs e)
		{
			ActivationDialog aDial = new ActivationDialog();
			aDial.Owner = this;
			aDial.ShowDialog();
		}

		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (e.LeftButton.Equals(MouseButtonState.Pressed))
			{
				this.DragMove();
			}
		}

		/// <summary>
		/// Closes at once when the result is saved, or after the warning is confirmed. Declining
		/// keeps the window open.
		/// </summary>
		private void ESC_Click(object sender, RoutedEventArgs e)
		{
			if (!is_panorama_saved_before_closing)
			{
				WarningDialog awarning = new WarningDialog(this);
				awarning.Owner = this;
				if (awarning.ShowDialog().GetValueOrDefault() == true)
				{
					this.Close();
					return;
				}
				return;
			}
			this.Close(); //Pokud je je uložený soubor nemusí se nabízet.
		}

		private void Minimaze_Click(object sender, RoutedEventArgs e)
		{
			WindowState = WindowState.Minimized;
		}

		private void Maximaze_Click(object sender, RoutedEventArgs e)
		{
			if (WindowState == WindowState.Maximized)
			{
				WindowState = WindowState.Normal;
			}
			else
			{
				WindowState = WindowState.Maximized;
			}
		}

		/// <summary>
		/// The buttons animate in only when the pointer is over no button and did not just come
		/// from one. Otherwise a pending mouseIn is reset, so the next enter animates.
		/// </summary>
		private void Window_MouseEnter(object sender, MouseEventArgs e)
		{
			if ((!mouseClick) && !mouseIn)
			{
				Storyboard osToTop = (Storyboard) FindResource("ShowButtonsOS");
				osToTop.Begin(this);
			}
			else if (!mouseClick)
			{
				mouseIn = false;
			}
		}

		private void Window_MouseLeave(object sender, MouseEventArgs e)
		{
			Storyboard osToTextDown = (Storyboard) FindResource("ShowTextFlashDownOS");
			osToTextDown.Begin(this);
		}

		private void Open_MouseEnter(object sender, MouseEventArgs e)
		{
			Storyboard toHoverOpenButton = (Storyboard) FindResource("HoverOpenButtonOS");
			toHoverOpenButton.Begin(this);
			mouseClick = true; //Koliduje s probliknutím hlavního ovládacího panelu
			mouseIn = true; //Zakazuje zobrazit button na pozadí gridu - při pohybu na tlačítkem
		}

		private void Open_MouseLeave(object sender, MouseEventArgs e)
		{

			Storyboard toNormallOpenButton = (Storyboard) FindResource("DeHoverOpenButtonOS");
			toNormallOpenButton.Begin(this);
			mouseClick = false;
			mouseIn = true;
		}

		private void Save_MouseEnter(object sender, MouseEventArgs e)
		{
			Storyboard toHoverSaveButton = (Storyboard) FindResource("HoverSaveButtonOS");
			toHoverSaveButton.Begin(this);
			mouseClick = true;
			mouseIn = true;
		}

		private void Save_MouseLeave(object sender, MouseEventArgs e)
		{

			Storyboard toNormallSaveButton = (Storyboard) FindResource("NormalSaveButtonOS");
			toNormallSaveButton.Begin(this);
			mouseClick = false;
			mouseIn = true;
		}

		/// <summary>
		/// The grid buttons hide only when the pointer left onto the image area or its container.
		/// </summary>
		private void SliderArea_MouseLeave(object sender, MouseEventArgs e)
		{
			IInputElement over = Mouse.DirectlyOver;
			if ((over == gridImageContainer) || (over == ImageControl))
			{
				Storyboard osToBottomGrid = (Storyboard) FindResource("HideButtonsGridOS");
				osToBottomGrid.Begin(this);
				mouseClick = false;
				mouseIn = true;
			}
		}

		private void Slider_MouseEnter(object sender, MouseEventArgs e)
		{
			mouseLeftSlider = false;
		}

		private void Slider_MouseLeave(object sender, MouseEventArgs e)
		{
			mouseLeftSlider = true;
		}

		/// <summary>
		/// Coming back from the slider itself skips the show animation and just clears the mark.
		/// </summary>
		private void SliderArea_MouseEnter(object sender, MouseEventArgs e)
		{
			if (mouseLeftSlider)
			{
				mouseLeftSlider = false;
			}
			else
			{
				Storyboard showSlider = (Storyboard) FindResource("ShowSliderOS");
				showSlider.Begin(this);
			}
			mouseClick = true;
		}
	}
}
