/*
 * Runs the console program in-process through Program.Main and checks what it prints and the files
 * it writes: panoramas, resumable job files and debug pictures. Run captures standard output, and
 * Stitch builds on it to render a PNG into a per-test temporary folder and load it at 8 bits so
 * tests can compare pixels. Scenes supplies the input pictures, either shifted crops or views at
 * given angles. Several tests run a stage into a job file and then feed that file back through
 * -files to finish the work.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;
using CalneDor.Core.Pictures;
using CalneDor.SharpStitch;
using CalneDor.SharpStitchApp;
using ComponentOwl.Core;
using Xunit;

// The debug level is global: no other stitching runs while the program's debug run does
[Collection("Stitching")]
public class ProgramTests : IDisposable
{
	/// <summary>
	/// A fresh folder per test instance, since xUnit creates one instance per test; the constructor
	/// creates it and Dispose deletes it with everything inside.
	/// </summary>
	private readonly string folder = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid().ToString("N"));

	public ProgramTests()
	{
		Directory.CreateDirectory(folder);
	}

	public void Dispose()
	{
		Directory.Delete(folder, true);
	}

	/// <summary>
	/// Runs the console program and returns what it printed.
	/// </summary>
	private static string Run(params string[] args)
	{
		// Console output is process-wide, so the previous writer is kept and restored in the
		// finally block; without that, a Main that throws would leave later tests printing into
		// this StringWriter.
		TextWriter console = Console.Out;
		StringWriter output = new StringWriter();
		Console.SetOut(output);
		try
		{
			Program.Main(args);
		}
		finally
		{
			Console.SetOut(console);
		}
		return output.ToString();
	}

	/// <summary>
	/// Runs the console program on the files into a PNG of the folder and loads it.
	/// </summary>
	private Picture Stitch(IEnumerable<string> files, string name, params string[] options)
	{
		// Output always goes into the test folder as PNG; the caller's options come last, after
		// -files, -output and -outimage.
		List<string> args = new List<string> { "-files" };
		args.AddRange(files);
		args.AddRange(new[] { "-output", Path.Combine(folder, name), "-outimage", "png" });
		args.AddRange(options);
		// Asserting that the job finished before loading makes a failed run fail here, showing the
		// printed text, rather than later in Picture.FromFile.
		Assert.Contains("job finished", Run(args.ToArray()));
		// Loading at BitDepth.Bpp8 is what makes Data8 the array the pixel checks read.
		return Picture.FromFile(Path.Combine(folder, name), BitDepth.Bpp8, Size.Empty);
	}

	private static bool IsRed(Picture picture, int x, int y)
	{
		// Planes 0, 1 and 2 are taken as red, green and blue, indexed [plane, y, x]; only exactly
		// 255, 0, 0 counts.
		return picture.Data8[0, y, x] == 255 && picture.Data8[1, y, x] == 0 && picture.Data8[2, y, x] == 0;
	}

	private static int RedCorners(Picture picture)
	{
		// Counts how many of the four corner pixels are red, from 0 to 4.
		int count = 0;
		foreach (int y in new[] { 0, picture.Height - 1 })
			foreach (int x in new[] { 0, picture.Width - 1 })
				if (IsRed(picture, x, y))
					count++;
		return count;
	}

	[Fact]
	public void TheProgramStitchesCropsIntoOutputBesideThemAndGoesOnFromAJobFile()
	{
		// Crops of 320 by 240; the expected width 470 below is 320 + 150, the last Crops argument
		// added once for the second crop.
		List<string> crops = Scenes.Crops(folder, 2, 320, 240, 150);

		// Without -output, the panorama lands as output.jpg in the crops' folder.
		string printed = Run("-files", crops[0], crops[1], "-transform", "translation");
		Assert.Contains("job finished", printed);
		Assert.Equal(new Size(470, 240), Picture.FromFile(Path.Combine(folder, "output.jpg"), BitDepth.Undefined, Size.Empty).Size);

		string job = Path.Combine(folder, "job.sstitch");
		// Mode estimate stops before rendering and writes the job as XML into the .sstitch file.
		Assert.Contains("job finished", Run("-files", crops[0], crops[1], "-transform", "translation", "-mode", "estimate", "-output", job));
		Assert.Contains("<SharpStitch_PhotoMosaic>", File.ReadAllText(job));
		string panorama = Path.Combine(folder, "pano.tif");
		// Passing the job file as the only -files entry resumes it; tiff64 output loads back at 16
		// bits per sample and keeps the 470 by 240 size.
		Assert.Contains("job finished", Run("-files", job, "-output", panorama, "-outimage", "tiff64"));
		Picture loaded = Picture.FromFile(panorama, BitDepth.Undefined, Size.Empty);
		Assert.Equal(new Size(470, 240), loaded.Size);
		Assert.Equal(BitDepth.Bpp16, loaded.BitDepth);
	}

	[Fact]
	public void WithoutArgumentsTheProgramPrintsItsUsage()
	{
		// With no arguments nothing is stitched; the usage text lists each argument with its
		// parameters and then examples.
		string printed = Run();

		Assert.Contains("Arguments:", printed);
		Assert.Contains("-files <value>", printed);
		Assert.Contains("-projection rectilinear|cylindrical|spherical|mercator|fisheye deformation=<value>", printed);
		Assert.Contains("Examples:", printed);
	}

	[Fact]
	public void BadValuesPrintWhatWasTypedAndStop()
	{
		List<string> crops = Scenes.Crops(folder, 2, 160, 120, 80);

		// Each error quotes the value as typed: 500 against the JPEG range 1 to 100, sideways as a
		// projection.
		Assert.Contains("error: JPEG quality '500' is out of range [1, 100]", Run("-files", crops[0], crops[1], "-outimage", "jpeg", "quality=500"));
		Assert.Contains("error: parameter 'projection' has unknown value 'sideways'", Run("-files", crops[0], crops[1], "-projection", "sideways"));
		// Render mode makes a picture, not a job, so a .sstitch output is refused; the checks
		// after it show the run stops without finishing and writes no default output.jpg.
		string printed = Run("-files", crops[0], crops[1], "-mode", "render", "-output", Path.Combine(folder, "x.sstitch"));
		Assert.Contains("error: mode 'render' cannot produce a job file", printed);
		Assert.DoesNotContain("job finished", printed);
		Assert.False(File.Exists(Path.Combine(folder, "output.jpg")));
	}

	[Fact]
	public void ProjectionRotationAndMosaicSizeShapeThePanorama()
	{
		// Two views, at 0 and 15, 160 by 120 each; the same inputs feed every Stitch call so
		// widths and pixels can be compared.
		List<string> views = Scenes.Views(folder, new[] { 0d, 15d }, 160, 120, 150);

		Picture cylindrical = Stitch(views, "cylindrical.png", "-projection", "cylindrical");
		Picture rectilinear = Stitch(views, "rectilinear.png", "-projection", "rectilinear");
		// 71 degrees of view are wider on a plane than on a cylinder
		Assert.True(rectilinear.Width > cylindrical.Width);

		// width=50% halves the cylindrical width; the band allows for rounding, so for a 301-pixel
		// panorama 149 to 151 pass.
		Assert.InRange(Stitch(views, "half.png", "-projection", "cylindrical", "-mosaicsize", "width=50%").Width,
			cylindrical.Width / 2 - 1, cylindrical.Width / 2 + 1);
		// Percentages above 100 are refused as an invalid mosaic width.
		Assert.Contains("mosaic width '150%' is invalid", Run("-files", views[0], views[1], "-mosaicsize", "width=150%"));

		// A yaw of 10 turns the panorama, so its pixels must differ from the unrotated cylindrical
		// one.
		Picture turned = Stitch(views, "turned.png", "-projection", "cylindrical", "-rotation", "yaw=10");
		Assert.NotEqual(cylindrical.Data8, turned.Data8);
	}

	[Fact]
	public void RenderingOptionsChooseWhatIsDrawnAndHow()
	{
		List<string> views = Scenes.Views(folder, new[] { 0d, 15d }, 160, 120, 150);
		// The default render fixes w and h; x at w / 10 and at w - w / 10 samples the left and
		// right of the panorama at mid-height.
		Picture plain = Stitch(views, "plain.png");
		int w = plain.Width, h = plain.Height;

		// the spherical projection leaves the corners uncovered
		Picture red = Stitch(views, "red.png", "-render", "background=#FF0000");
		// All four corners show the red background, while the left sample at mid-height is covered
		// by a picture.
		Assert.Equal(4, RedCorners(red));
		Assert.False(IsRed(red, w / 10, h / 2));

		// crop trims the uncovered border, so the height shrinks and no corner is left red.
		Picture cropped = Stitch(views, "cropped.png", "-render", "crop", "background=#FF0000");
		Assert.True(cropped.Height < h);
		Assert.Equal(0, RedCorners(cropped));

		// the second view covers the right of the panorama only
		Picture second = Stitch(views, "second.png", "-render", "nodes=1", "background=#FF0000");
		Assert.True(IsRed(second, w / 10, h / 2));
		Assert.False(IsRed(second, w - w / 10, h / 2));

		// none draws no picture, so the background shows on both sides.
		Picture none = Stitch(views, "none.png", "-render", "none", "background=#FF0000");
		Assert.True(IsRed(none, w / 10, h / 2) && IsRed(none, w - w / 10, h / 2));

		// The multiband blender and disabling masks each change the output; only inequality with
		// the plain render is checked.
		Assert.NotEqual(plain.Data8, Stitch(views, "multiband.png", "-blender", "multiband").Data8);
		Assert.NotEqual(plain.Data8, Stitch(views, "nomask.png", "-masktype", "none").Data8);
	}

	[Theory]
	[InlineData("-recognizer", "sequential")]
	[InlineData("-nnsearch", "brute")]
	[InlineData("-nnsearch", "kdtree", "approximate=true", "limit=8")]
	[InlineData("-pathfinder", "brute")]
	[InlineData("-globalestimator", "simple")]
	public void RecognitionOptionsStitchShiftedCropsToTheirSize(params string[] options)
	{
		// Three 160 by 120 crops; 160 + 2 × 60 gives the expected width 280 with the translation
		// transform.
		List<string> crops = Scenes.Crops(folder, 3, 160, 120, 60);
		// Each option set comes first; the translation transform is added for every case.
		List<string> args = new List<string>(options) { "-transform", "translation" };

		Assert.Equal(new Size(280, 120), Stitch(crops, "crops.png", args.ToArray()).Size);
	}

	[Fact]
	public void GainCalibrationBrightensTheDarkenedPictureAndCompensateAppliesIt()
	{
		List<string> views = Scenes.Views(folder, new[] { 0d, 15d, 30d }, 160, 120, 150);
		// The middle view is darkened to 70% in place and saved over its file, rounding down: 200
		// becomes 140, 255 becomes 178.
		Picture dark = Picture.FromFile(views[1], BitDepth.Bpp8, Size.Empty);
		byte[,,] data = dark.Data8;
		for (int p = 0; p < 3; p++)
			for (int y = 0; y < dark.Height; y++)
				for (int x = 0; x < dark.Width; x++)
					data[p, y, x] = (byte)(data[p, y, x] * 7 / 10);
		dark.SaveImage(views[1], SupportedImageFormat.Png, BitDepth.Bpp8);
		string job = Path.Combine(folder, "gains.sstitch");

		// Gain calibration runs into a job file so the computed gains can be read back from its
		// XML.
		Assert.Contains("job finished", Run("-files", views[0], views[1], views[2], "-calibration", "gain", "-output", job));

		XmlDocument document = new XmlDocument();
		document.Load(job);
		// Mosaic.FromXml rebuilds the mosaic from its node; gains are keyed by view index 0 to 2.
		IDictionary<int, double> gains = Mosaic.FromXml(document.SelectSingleNode(Mosaic.XmlNodeName)).CalibrationParameters.Gains;
		Assert.Equal(3, gains.Count);
		// The darkened middle view needs the largest gain; the message lists all gains when this
		// fails.
		Assert.True(gains[1] > gains[0] && gains[1] > gains[2], string.Join(", ", gains));

		// Both renders read the same job; only compensate applies the gains, so their pixels must
		// differ.
		Assert.NotEqual(Stitch(new[] { job }, "plain.png").Data8, Stitch(new[] { job }, "compensated.png", "-render", "compensate").Data8);
	}

	[Fact]
	public void EachStageWritesAJobFileThatGoesOnToTheSamePanoramaAsOneRun()
	{
		List<string> crops = Scenes.Crops(folder, 3, 160, 120, 60);
		// A single run from the crops gives the reference that every resumed stage must match
		// exactly.
		Picture once = Stitch(crops, "once.png", "-transform", "translation");

		string[] modes = { "detect", "recognize", "pathfind", "mosaic" };
		// what each stage adds to the job file; what the next one adds is not there yet
		string[] found = { "<NodeKeypoints", "<NodeEdges", "<PathNode", "<NodeTransform" };
		for (int i = 0; i < modes.Length; i++)
		{
			string job = Path.Combine(folder, modes[i] + ".sstitch");
			// Each mode stops after its stage and writes the job file at that point.
			Assert.Contains("job finished", Run("-files", crops[0], crops[1], crops[2], "-transform", "translation", "-mode", modes[i], "-output", job));
			string text = File.ReadAllText(job);
			Assert.Contains(found[i], text);
			// mosaic is the last stage and has no successor to check, hence the bound.
			if (i + 1 < modes.Length)
				Assert.DoesNotContain(found[i + 1], text);
			// Resuming from any stage's job file renders the same bytes as the single run.
			Assert.Equal(once.Data8, Stitch(new[] { job }, modes[i] + ".png").Data8);
		}
	}

	[Fact]
	public void DebugWritesPicturesIntoTheFolder()
	{
		List<string> crops = Scenes.Crops(folder, 3, 160, 120, 60);
		string debug = Path.Combine(folder, "debug");
		Directory.CreateDirectory(debug);

		try
		{
			// Level normal writes debug pictures into the dir given, which is created beforehand.
			Stitch(crops, "debugged.png", "-transform", "translation", "-debug", "level=normal", "dir=" + debug);
		}
		finally
		{
			// The debug level is global, so it is reset even if the run throws, keeping later
			// stitching runs from writing debug output.
			DebugUtils.DebugLevel = DebugLevel.Off;
		}

		Assert.NotEmpty(Directory.GetFiles(debug, "*.png"));
	}
}
