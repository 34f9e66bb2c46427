/*
 * Checks the convolution, fast blur and decomposition jobs on synthetic gray pictures, the
 * nonlinear least-squares solver on exact exponential data, and the command-line parser and
 * document reader. Jobs take their pictures through InputItems, run with Start and their job data,
 * and hand results back in OutputItems, which the tests read by index.
 */
using System.IO;
using System.Text;
using CalneDor.Core.CommandLine;
using CalneDor.Core.Imaging.Commands;
using CalneDor.Core.Imaging.Jobs;
using CalneDor.Core.Math;
using CalneDor.Core.Pictures;
using ComponentOwl.Core.Jobs;
using MathNet.Numerics.LinearAlgebra;
using System.Collections.Generic;
using Xunit;

public class ConvolutionTests
{
	private static Picture Blur(Picture input, ConvolutionMethod method, ConvolutionKernelType type)
	{
		// The kernel radius comes from ConvolutionKernel.GetRadius(1.5), so both methods use the
		// same support; the job must succeed before its first output is returned.
		ConvolutionJob job = ConvolutionJob.FromConvolutionMethod(method);
		job.InputItems = new ReadOnlyPictureItemCollection(new[] { input });
		Assert.Equal(JobResultType.Succeeded, job.Start(new ConvolutionJobData(ConvolutionKernel.Create(type, ConvolutionKernel.GetRadius(1.5)))).Type);
		return job.OutputItems[0].Picture;
	}

	[Fact]
	public void AGaussianBlurOfOnePixelSpreadsSymmetricallyKeepsTheSumAndBothMethodsAgree()
	{
		Picture input = new Picture(ColorSpace.Gray, BitDepth.Bpp16, 21, 21);
		// A single bright pixel of 60000 in the centre of a black 21 by 21 picture, so the output
		// is the kernel itself, scaled.
		input.Data16[0, 10, 10] = 60000;

		Picture separable = Blur(input, ConvolutionMethod.Spatial1D, ConvolutionKernelType.Gaussian1D);
		Picture direct = Blur(input, ConvolutionMethod.Spatial2D, ConvolutionKernelType.Gaussian2D);

		long sum = 0;
		for (int y = 0; y < 21; y++)
			for (int x = 0; x < 21; x++)
			{
				sum += separable.Data16[0, y, x];
				// the integer kernel rounds each of the two passes down
				Assert.InRange(separable.Data16[0, y, x] - separable.Data16[0, x, y], -1, 1);
				Assert.Equal(separable.Data16[0, y, x], separable.Data16[0, y, 20 - x]);
				// The 2-D kernel may round differently from the two 1-D passes; up to 3 per pixel
				// is allowed.
				Assert.InRange(direct.Data16[0, y, x] - separable.Data16[0, y, x], -3, 3);
			}
		// Rounding down loses a little of the 60000, at most 100 over the whole picture.
		Assert.InRange(sum, 59900, 60000);
		// The centre drops below 10000 once spread, and values fall with distance from it.
		Assert.True(separable.Data16[0, 10, 10] < 10000 && separable.Data16[0, 10, 11] > separable.Data16[0, 10, 12]);
	}

	[Fact]
	public void FastBlurSmoothsAStepEdgeAndDecompositionBlursMoreAtEachLevel()
	{
		Picture step = new Picture(ColorSpace.Gray, BitDepth.Bpp16, 64, 8);
		for (int y = 0; y < 8; y++)
			for (int x = 32; x < 64; x++)
				step.Data16[0, y, x] = 65535;

		// Left half 0, right half 65535 from x = 32; with sigma 3 both ends lie far enough from
		// the edge to keep their values.
		FastBlurJob blur = new FastBlurJob { InputItems = new ReadOnlyPictureItemCollection(new[] { step }) };
		blur.Start(new FastBlurJobData { Sigma = 3 });
		ushort[,,] blurred = blur.OutputItems[0].Picture.Data16;
		Assert.Equal(0, blurred[0, 4, 0]);
		Assert.Equal(65535, blurred[0, 4, 63]);
		for (int x = 1; x < 64; x++)
			Assert.True(blurred[0, 4, x] >= blurred[0, 4, x - 1]);
		// The two pixels beside the edge straddle the midpoint 32767.5: x = 31 just below it, x =
		// 32 just above.
		Assert.InRange(blurred[0, 4, 31], 20000, 32767);
		Assert.InRange(blurred[0, 4, 32], 32768, 45535);

		DecompositionJob decomposition = new DecompositionJob { InputItems = new ReadOnlyPictureItemCollection(new[] { step }) };
		// Three levels with expansion factor 2; each level's edge step must be smaller than the
		// one before.
		decomposition.Start(new DecompositionJobData { Levels = 3, SigmaExpansionFactor = 2 });
		Assert.Equal(3, decomposition.OutputItems.Count);
		int previous = 65535;
		foreach (PictureItem level in decomposition.OutputItems)
		{
			// the more blur, the less steep the edge
			int edge = level.Picture.Data16[0, 4, 32] - level.Picture.Data16[0, 4, 31];
			Assert.True(edge < previous);
			previous = edge;
		}
		Assert.Equal(3, DecompositionJob.GetMaximumLevels(20, 40, 2));
	}

	[Fact]
	public void AKernelWithNegativeWeightsSaturatesInsteadOfWrapping()
	{
		foreach (BitDepth depth in new[] { BitDepth.Bpp8, BitDepth.Bpp16 })
			foreach (bool mirror in new[] { false, true })
			{
				// the left half bright: a Laplacian answers below zero on the bright side of the edge
				Picture half = new Picture(ColorSpace.Gray, depth, 24, 24);
				for (int y = 0; y < 24; y++)
					for (int x = 0; x < 12; x++)
						if (depth == BitDepth.Bpp8)
							half.Data8[0, y, x] = 200;
						else
							half.Data16[0, y, x] = 50000;
				ConvolutionJob job = ConvolutionJob.FromConvolutionMethod(ConvolutionMethod.Spatial2D);
				job.InputItems = new ReadOnlyPictureItemCollection(new[] { half });
				// Both depths and both Mirror settings run with a Laplacian of Gaussian of radius
				// 3.
				job.Start(new ConvolutionJobData(ConvolutionKernel.Create(ConvolutionKernelType.LaplacianOfGaussian2D, 3)) { Mirror = mirror });
				Picture output = job.OutputItems[0].Picture;

				// On the bright half every result is 0, because negative sums clamp at the bottom
				// of the range instead of wrapping to large values; the first dark column still
				// answers above 0.
				for (int y = 0; y < 24; y++)
					for (int x = 0; x < 12; x++)
						Assert.Equal(0, depth == BitDepth.Bpp8 ? output.Data8[0, y, x] : output.Data16[0, y, x]);
				Assert.True((depth == BitDepth.Bpp8 ? output.Data8[0, 12, 12] : output.Data16[0, 12, 12]) > 0);
			}
	}

	/// <summary>
	/// y = a exp(b x), with the residual f(x) - y and its Jacobian.
	/// </summary>
	private sealed class ExponentialModel : INonlinearModel<double[]>
	{
		/// <summary>
		/// One residual per data point, each point a pair x, y.
		/// </summary>
		public int GetVectorSize(IList<double[]> data) { return data.Count; }

		public void GetResidual(IList<double[]> data, Vector<double> p, ref Vector<double> residual)
		{
			// Residual a e^(bx) − y, with a = p[0] and b = p[1].
			for (int i = 0; i < data.Count; i++)
				residual[i] = p[0] * System.Math.Exp(p[1] * data[i][0]) - data[i][1];
		}

		public void GetJacobian(IList<double[]> data, Vector<double> p, ref Matrix<double> jacobian)
		{
			for (int i = 0; i < data.Count; i++)
			{
				// Partial derivatives: e^(bx) for a, and a x e^(bx) for b.
				jacobian[i, 0] = System.Math.Exp(p[1] * data[i][0]);
				jacobian[i, 1] = p[0] * data[i][0] * System.Math.Exp(p[1] * data[i][0]);
			}
		}

		public void GetHessianGradient(IList<double[]> data, Vector<double> p, Vector<double> r, ref Matrix<double> h, ref Vector<double> g) { }

		public void GetCovariance(Vector<double> p, ref Vector<double> diagonal) { }
	}

	[Fact]
	public void TheSolverRecoversTheParametersOfExactData()
	{
		List<double[]> data = new List<double[]>();
		// Nine exact points, x from 0 to 2 in steps of 0.25 (exact in binary, so 2 is reached), on
		// y = 2.5 e^(−1.3 x).
		for (double x = 0; x <= 2; x += 0.25)
			data.Add(new[] { x, 2.5 * System.Math.Exp(-1.3 * x) });
		// Starting from a = 1, b = 0, far from the answer, so the solver must iterate more than
		// once.
		Vector<double> parameters = Vector<double>.Build.Dense(new[] { 1d, 0d });
		int iterations = 0;
		NonlinearLeastSquaresSolver<double[]> solver = new NonlinearLeastSquaresSolver<double[]>();
		solver.Iteration += (sender, e) => iterations++;

		Assert.True(solver.Estimate(new ExponentialModel(), data, EstimationMode.Jacobian, ref parameters));

		// Exact data lets both parameters match to 6 decimal places.
		Assert.Equal(2.5, parameters[0], 6);
		Assert.Equal(-1.3, parameters[1], 6);
		Assert.True(iterations > 1);
	}

	[Fact]
	public void TheParserReadsBareAndKeyValueParametersAndRefusesABadDocument()
	{
		// The quotes around b c.jpg are removed, quality=80 becomes a key-value parameter and jpeg
		// a bare one, and -Help is found as help.
		CommandLineArguments arguments = CommandLineUtils.ParseCommandLineArguments(
			new[] { "-files", "a.jpg", "\"b c.jpg\"", "-outimage", "jpeg", "quality=80", "-Help" });

		Assert.Equal(new[] { "a.jpg", "b c.jpg" }, arguments.GetValue("files").GetNames());
		Assert.Equal("80", arguments.GetValue("outimage").GetValue("quality"));
		Assert.True(arguments.GetValue("outimage").Contains("jpeg"));
		Assert.True(arguments.Contains("help"));
		// An unclosed quote is refused.
		Assert.Throws<CommandLineUtilsException>(() => CommandLineUtils.ParseCommandLineArguments(new[] { "-files", "\"a.jpg" }));

		// A minimal document with one named argument parses; an argument without a name and
		// truncated XML both raise CommandLineUtilsException.
		CommandLineDocument.Parse(new MemoryStream(Encoding.UTF8.GetBytes(
			"<CommandLine><Arguments><Argument name='files'><Parameter /></Argument></Arguments></CommandLine>")));
		Assert.Throws<CommandLineUtilsException>(() => CommandLineDocument.Parse(new MemoryStream(Encoding.UTF8.GetBytes(
			"<CommandLine><Arguments><Argument description='no name' /></Arguments></CommandLine>"))));
		Assert.Throws<CommandLineUtilsException>(() => CommandLineDocument.Parse(new MemoryStream(Encoding.UTF8.GetBytes("<CommandLine>"))));
	}
}
