using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using CalneDor.Core.Pictures;
using CalneDor.SharpStitchApp;
using Xunit;

public class ProgramTests : IDisposable
{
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

	[Fact]
	public void TheProgramStitchesCropsIntoOutputBesideThemAndGoesOnFromAJobFile()
	{
		List<string> crops = Scenes.Crops(folder, 2, 320, 240, 150);

		string printed = Run("-files", crops[0], crops[1], "-transform", "translation");
		Assert.Contains("job finished", printed);
		Assert.Equal(new Size(470, 240), Picture.FromFile(Path.Combine(folder, "output.jpg"), BitDepth.Undefined, Size.Empty).Size);

		string job = Path.Combine(folder, "job.sstitch");
		Assert.Contains("job finished", Run("-files", crops[0], crops[1], "-transform", "translation", "-mode", "estimate", "-output", job));
		Assert.Contains("<SharpStitch_PhotoMosaic>", File.ReadAllText(job));
		string panorama = Path.Combine(folder, "pano.tif");
		Assert.Contains("job finished", Run("-files", job, "-output", panorama, "-outimage", "tiff64"));
		Picture loaded = Picture.FromFile(panorama, BitDepth.Undefined, Size.Empty);
		Assert.Equal(new Size(470, 240), loaded.Size);
		Assert.Equal(BitDepth.Bpp16, loaded.BitDepth);
	}

	[Fact]
	public void WithoutArgumentsTheProgramPrintsItsUsage()
	{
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

		Assert.Contains("error: JPEG quality '500' is out of range [1, 100]", Run("-files", crops[0], crops[1], "-outimage", "jpeg", "quality=500"));
		Assert.Contains("error: parameter 'projection' has unknown value 'sideways'", Run("-files", crops[0], crops[1], "-projection", "sideways"));
		string printed = Run("-files", crops[0], crops[1], "-mode", "render", "-output", Path.Combine(folder, "x.sstitch"));
		Assert.Contains("error: mode 'render' cannot produce a job file", printed);
		Assert.DoesNotContain("job finished", printed);
		Assert.False(File.Exists(Path.Combine(folder, "output.jpg")));
	}
}
