/*
 * Drives a stitching job through its modes on pictures generated by Scenes: detection,
 * recognition, optimization and rendering, with the mosaic written to XML and read back between
 * stages. It also checks that two turning views are joined with the rotation transform, that job
 * presets parse under a comma-decimal culture, and that a featureless picture makes the job report
 * an error. Every test instance gets its own temporary folder, made in the constructor and removed
 * in Dispose. Run starts a job on a mosaic in one mode and fails the test unless the job succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using CalneDor.Core.Pictures;
using CalneDor.SharpStitch;
using ComponentOwl.Core.Jobs;
using Xunit;

/// <summary>
/// xUnit runs test classes that share a collection name one after another rather than in parallel.
/// </summary>
[Collection("Stitching")]
public class StitchingJobTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance for each test, so each test writes into a fresh folder.
	/// </summary>
	private readonly string folder = Path.Combine(Path.GetTempPath(), "stitch-tests-" + Guid.NewGuid().ToString("N"));

	public StitchingJobTests()
	{
		Directory.CreateDirectory(folder);
	}

	public void Dispose()
	{
		Directory.Delete(folder, true);
	}

	/// <summary>
	/// The job fills the mosaic it is given, so callers read results from their own mosaic; the job
	/// itself is returned for its OutputItems.
	/// </summary>
	private static SharpStitchJob Run(Mosaic mosaic, IEnumerable<string> paths, SharpStitchJobMode mode)
	{
		SharpStitchJob job = new SharpStitchJob(mosaic) { Mode = mode, InputItems = Scenes.Items(paths) };
		JobResult result = job.Start(new SharpStitchJobData());
		Assert.True(result.Type == JobResultType.Succeeded, result.ToString());
		return job;
	}

	/// <summary>
	/// Writes the mosaic to an XML string and parses it back, returning a separate Mosaic so later
	/// stages run only on what serialization kept.
	/// </summary>
	private static Mosaic RoundTrip(Mosaic mosaic)
	{
		StringBuilder text = new StringBuilder();
		using (XmlTextWriter writer = new XmlTextWriter(new StringWriter(text)))
			mosaic.ToXml(writer);
		XmlDocument document = new XmlDocument();
		document.LoadXml(text.ToString());
		return Mosaic.FromXml(document.SelectSingleNode(Mosaic.XmlNodeName));
	}

	[Fact]
	public void EachStepOfTheJobRunsOnOverlappingCropsAndTheJobFileGoesOnFromAnyStage()
	{
		// The scene texture is 320 + 120·2 = 560 pixels wide, so neighbouring crops share 200
		// columns.
		List<string> crops = Scenes.Crops(folder, 3, 320, 240, 120);
		Mosaic mosaic = new Mosaic(new MosaicOptions(TransformType.Translation));

		Run(mosaic, crops, SharpStitchJobMode.Detection);
		Assert.Equal(3, mosaic.Keypoints.Count);
		Assert.All(mosaic.Keypoints.Values, keypoints => Assert.True(keypoints.Count > 20));

		mosaic = RoundTrip(mosaic);
		// No input paths are given, so recognition works only from the nodes and keypoints that
		// came through the round trip.
		Run(mosaic, new string[0], SharpStitchJobMode.Recognition);
		// The edge between pictures 0 and 1 may be stored under either index first.
		GraphEdge edge = mosaic.Edges.ContainsKey(0) && mosaic.Edges[0].ContainsKey(1) ? mosaic.Edges[0][1] : mosaic.Edges[1][0];
		// Mapping one picture's origin gives its offset to the other, which should be the
		// 120-pixel crop step in X and near zero in Y.
		Point offset = edge.Transform.TransformPoint(new Point(0, 0, 1)).NormalizeHomogenous();
		Assert.InRange(Math.Abs(offset.X), 118, 122);
		Assert.InRange(offset.Y, -2, 2);

		Run(mosaic, new string[0], SharpStitchJobMode.Optimization);
		Assert.Equal(3, mosaic.Path.Count);
		Assert.Equal(new[] { 0, 1, 2 }, new SortedSet<int>(mosaic.Transforms.Keys));
		// every picture moved 400 pixels right of the origin is measured where it lies
		Transform shifted = Transform.FromType(TransformType.Translation);
		shifted.FromMatrix(new Matrix(1, 0, 400, 0, 1, 0, 0, 0, 1));
		Dictionary<int, Transform> shifts = new Dictionary<int, Transform>();
		foreach (int index in mosaic.Transforms.Keys)
			shifts.Add(index, shifted);
		System.Drawing.Rectangle canvasBounds;
		ReadOnlyDictionary<int, System.Drawing.RectangleF> imageBounds;
		Canvas.Measure(mosaic.Nodes, mosaic.Path, new ReadOnlyDictionary<int, Transform>(shifts), mosaic.FocalLength, new ProjectionSettings(), out canvasBounds, out imageBounds);
		// Expected bounds put each picture's centre at (400, 0): left 400 − 160 = 240, top 0 − 120
		// = −120.
		Assert.All(imageBounds.Values, bounds => Assert.Equal(new System.Drawing.RectangleF(240, -120, 320, 240), bounds));

		Mosaic loaded = RoundTrip(mosaic);
		Assert.Equal(mosaic.Nodes.Count, loaded.Nodes.Count);
		Assert.Equal(mosaic.Edges.Count, loaded.Edges.Count);
		Assert.Equal(mosaic.Path.Count, loaded.Path.Count);
		foreach (int index in mosaic.Transforms.Keys)
			Assert.Equal(mosaic.Transforms[index].ToMatrix(), loaded.Transforms[index].ToMatrix());
		Assert.Equal(mosaic.Keypoints[1][5].Location, loaded.Keypoints[1][5].Location);

		// a picture already loaded is rendered as well as one the renderer loads
		loaded.Nodes[0].LoadPicture(1, BitDepth.Bpp16);
		SharpStitchJob job = Run(loaded, new string[0], SharpStitchJobMode.Rendering);
		Picture panorama = job.OutputItems[0].Picture;
		// Three crops 120 apart cover 320 + 2·120 = 560 by 240 pixels, with a few pixels of slack
		// allowed.
		Assert.InRange(panorama.Width, 550, 570);
		Assert.InRange(panorama.Height, 235, 245);
		// The three channels at one sample point must not all be zero, so that area of the
		// panorama was actually drawn.
		Assert.NotEqual(0, panorama.Data16[0, 120, 10] + panorama.Data16[1, 120, 10] + panorama.Data16[2, 120, 10]);
	}

	[Fact]
	public void TurningViewsAreStitchedWithTheRotationTransform()
	{
		List<string> views = Scenes.Views(folder, new[] { 0d, 15d }, 320, 240, 300);
		Mosaic mosaic = new Mosaic(new MosaicOptions(TransformType.Rotation));

		// A fresh mosaic is run straight in rendering mode, and this still fills FocalLength, as
		// the assertion below relies on.
		SharpStitchJob job = Run(mosaic, views, SharpStitchJobMode.Rendering);

		Assert.InRange(mosaic.FocalLength, 270, 330);
		// Each view spans 2·atan(160/300) ≈ 56.1°, and the 15° turn brings this to ≈ 71.1° ≈ 1.24
		// rad, which is about 372 pixels.
		Picture panorama = job.OutputItems[0].Picture;
		// 71 degrees of view at 300 pixels a radian
		Assert.InRange(panorama.Width, 362, 382);
	}

	[Fact]
	public void TheJobDataReadsItsPresetsUnderACommaDecimalCulture()
	{
		System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
		// The de-DE culture uses a comma as its decimal separator. The finally block restores the
		// saved culture so later code on this thread is unaffected.
		System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
		try
		{
			// A preset written as 0.25 must still read as 0.25 and not as another value.
			Assert.Equal(0.25, new SharpStitchJobData().CalibratorData.GainCompensationPreScalingFactor);
		}
		finally
		{
			System.Threading.Thread.CurrentThread.CurrentCulture = culture;
		}
	}

	[Fact]
	public void AFlatPictureHasNoKeypointsAndTheJobSaysSo()
	{
		string flat = Path.Combine(folder, "flat.png");
		// None of the picture's pixels are ever written, so detection has nothing to find.
		new Picture(ColorSpace.Rgb, BitDepth.Bpp8, 200, 150).SaveImage(flat, SupportedImageFormat.Png, BitDepth.Bpp8);
		SharpStitchJob job = new SharpStitchJob(new Mosaic(new MosaicOptions(TransformType.Translation)))
		{
			Mode = SharpStitchJobMode.Detection, InputItems = Scenes.Items(new[] { flat })
		};

		JobResult result = job.Start(new SharpStitchJobData());

		// The job reports the failure through its result type rather than throwing, and it leaves
		// Keypoints empty.
		Assert.Equal(JobResultType.Error, result.Type);
		Assert.Empty(job.Mosaic.Keypoints);
	}
}
