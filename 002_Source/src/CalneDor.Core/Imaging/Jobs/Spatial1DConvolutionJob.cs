using System;
using System.Linq;
using CalneDor.Core.Pictures;
using CalneDor.Core.Pictures.ColorManagement;
using CalneDor.Core.Imaging;
using System.Drawing;
using ComponentOwl.Core;
using ComponentOwl.Core.Jobs;
using CalneDor.Core.Imaging.Jobs;

namespace CalneDor.Core.Imaging.Jobs
{
	#region Spatial1DConvolutionJob

	/// <summary>
	/// Convolves with a 1-D kernel twice: along rows into an intermediate picture, then along
	/// columns into the output. Both passes use the same weights.
	/// </summary>
	internal sealed class Spatial1DConvolutionJob : ConvolutionJob
	{
		#region GetMemoryCost

		/// <summary>
		/// The estimate counts two pictures of the given kind. The job data is only type-checked,
		/// so the kernel size does not enter the result.
		/// </summary>
		public override Int64 GetMemoryCost(IJobData jobData, ColorSpace colorSpace,
			BitDepth bitDepth, Int32 width, Int32 height)
		{
			Checks.CheckType(jobData, typeof(ConvolutionJobData), "jobData");

			Checks.CheckNotEqual(colorSpace, ColorSpace.Undefined, "colorSpace", "ColorSpace.Undefined");
			Checks.CheckNotEqual(bitDepth, BitDepth.Undefined, "bitDepth", "BitDepth.Undefined");

			Checks.CheckTrue(width > 0, "width > 0");
			Checks.CheckTrue(height > 0, "height > 0");

			Int64 memoryExpected = Picture.GetPhysicalSize(colorSpace, bitDepth, width, height);

			// Picture size must be doubled because we create one more picture for temporary
			// results (otherwise it is impossible to pre-blur horizontally and then pre-blur
			// vertically because we shall blur an already blurred image); estimation by potential maximum.

			memoryExpected *= 2;

			return memoryExpected;
		}

		#endregion

		#region ConvolveMask

		/// <summary>
		/// Taps beyond the borders are skipped, and the remaining weights are used as they are,
		/// without rescaling.
		/// </summary>
		protected override void ConvolveMask(Picture pictureInput,
			ConvolutionKernel kernel, ref Picture pictureOutput)
		{
			Int32 width = pictureInput.Width;
			Int32 height = pictureInput.Height;

			// Holds the row pass so that the column pass reads finished rows. It is disposed at
			// the end, also when the job is stopped.
			Picture intermediateBuffer = new Picture(pictureInput.ColorSpace, pictureInput.BitDepth, width, height);

			// From 0 to 100%.
			EventArgs.Covered = 0;
			// Two passes over every sample of every plane. Example: 100 by 100 with 3 planes gives
			// 60000 steps and a quantum of 1200 below, about 50 updates. The quantum is at least
			// 1, so the modulo never divides by zero.
			EventArgs.Total = 2 * pictureInput.Planes * width * height;

			// We must provide fluent progression but do not lose 
			// a lot of time for progress indication so we show progress
			// not after each processed pixel but after it only after
			// definite basic quantity of pixels were processed.
			Int64 eventQuant = System.Math.Max(EventArgs.Total / 50, 1);

			PerformShowProgress();

			Int32 i, j, k, l, m, a, b;

			Int32 hRadius = kernel.HRadius;
			Int32 kernelIntegerShift = kernel.KernelIntegerShift;

			// Only the [x, 0] weights are read; any further rows of a 2-D kernel play no part.
			Double[] kernelFloating = new Double[kernel.Width];
			Int32[] kernelInteger = new Int32[kernel.Width];

			for (i = 0; i < kernel.Width; i++)
			{
				kernelFloating[i] = kernel.KernelFloating[i, 0];
				kernelInteger[i] = kernel.KernelInteger[i, 0];
			}

			#region calculation

			// Within [BlurBegin, BlurEnd] every tap from k - hRadius to k + hRadius lies in the
			// picture. The vertical bounds also use hRadius because the same 1-D weights run along
			// columns. Example: width 10 and hRadius 2 give 2 to 7. When a side is shorter than
			// the kernel the range is empty, and every pixel takes the checked path.
			Int32 xBlurBegin = hRadius;
			Int32 yBlurBegin = hRadius;

			Int32 xBlurEnd = width - 1 - hRadius;
			Int32 yBlurEnd = height - 1 - hRadius;

			// Last valid indices, the bounds of the checked loops at the borders.
			Int32 xEdge = width - 1;
			Int32 yEdge = height - 1;

			// Bit depths that match no case leave the output as it was.
			switch (pictureInput.BitDepth)
			{
				#region Bpp8

				case BitDepth.Bpp8:
					{
						Byte[, ,] planesInput = pictureInput.Data8;
						Byte[, ,] planesIntermediate = intermediateBuffer.Data8;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									// a and b are the first and last tap positions; m walks the
									// kernel from 0 while l walks the row.
									a = k - hRadius;
									b = k + hRadius;
									Int32 kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (k >= xBlurBegin && k <= xBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, j, l] * kernelInteger[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											if (l >= 0 && l <= xEdge)
											{
												kernelValue += planesInput[i, j, l] * kernelInteger[m];
											}
										}
									}

									// The integer weights sum to 2^shift, so the shift divides by
									// that sum and truncates. Example: a flat row of 200 gives 200
									// · 16384 >> 14 = 200.
									planesIntermediate[i, j, k] = (Byte)(kernelValue >> kernelIntegerShift);

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										// Covered is tested before it is incremented, so the very
										// first sample already checks for a stop and shows
										// progress.
										if (CheckStop())
										{
											// Leaves both passes at once. The output then holds
											// only what was written before the stop.
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}

						// From here planesInput names the row result and planesIntermediate the
						// output, so the column pass reads finished rows.
						planesInput = intermediateBuffer.Data8;
						planesIntermediate = pictureOutput.Data8;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									// The window now runs over rows j - hRadius to j + hRadius of
									// column k.
									a = j - hRadius;
									b = j + hRadius;
									Int32 kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (j >= yBlurBegin && j <= yBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, l, k] * kernelInteger[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											if (l >= 0 && l <= yEdge)
											{
												kernelValue += planesInput[i, l, k] * kernelInteger[m];
											}
										}
									}

									planesIntermediate[i, j, k] = (Byte)(kernelValue >> kernelIntegerShift);

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										if (CheckStop())
										{
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}
					}
					break;

				#endregion

				#region Bpp16

				// Sums stay in Int32: for non-negative weights summing to 2^14, the largest sum is
				// 65535 · 16384, just under 2^30.
				case BitDepth.Bpp16:
					{
						UInt16[, ,] planesInput = pictureInput.Data16;
						UInt16[, ,] planesIntermediate = intermediateBuffer.Data16;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									a = k - hRadius;
									b = k + hRadius;
									Int32 kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (k >= xBlurBegin && k <= xBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, j, l] * kernelInteger[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											if (l >= 0 && l <= xEdge)
											{
												kernelValue += planesInput[i, j, l] * kernelInteger[m];
											}
										}
									}

									// Shifted back as in the 8-bit case.
									planesIntermediate[i, j, k] = (UInt16)(kernelValue >> kernelIntegerShift);

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										if (CheckStop())
										{
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}

						// Column pass from the row result into the output, as for 8 bits.
						planesInput = intermediateBuffer.Data16;
						planesIntermediate = pictureOutput.Data16;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									a = j - hRadius;
									b = j + hRadius;
									Int32 kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (j >= yBlurBegin && j <= yBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, l, k] * kernelInteger[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											if (l >= 0 && l <= yEdge)
											{
												kernelValue += planesInput[i, l, k] * kernelInteger[m];
											}
										}
									}

									planesIntermediate[i, j, k] = (UInt16)(kernelValue >> kernelIntegerShift);

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										if (CheckStop())
										{
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}
					}
					break;

				#endregion

				#region Bpp32

				case BitDepth.Bpp32:
					{
						UInt32[, ,] planesInput = pictureInput.Data32;
						UInt32[, ,] planesIntermediate = intermediateBuffer.Data32;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									a = k - hRadius;
									b = k + hRadius;
									// In C#, a UInt32 sample times an Int32 weight is computed as
									// Int64, so the sum is held in Int64 as well.
									Int64 kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (k >= xBlurBegin && k <= xBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, j, l] * kernelInteger[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											if (l >= 0 && l <= xEdge)
											{
												kernelValue += planesInput[i, j, l] * kernelInteger[m];
											}
										}
									}

									// Shifted back, then narrowed to UInt32.
									planesIntermediate[i, j, k] = (UInt32)(kernelValue >> kernelIntegerShift);

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										if (CheckStop())
										{
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}

						// Column pass, as for 8 bits.
						planesInput = intermediateBuffer.Data32;
						planesIntermediate = pictureOutput.Data32;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									a = j - hRadius;
									b = j + hRadius;
									Int64 kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (j >= yBlurBegin && j <= yBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, l, k] * kernelInteger[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											if (l >= 0 && l <= yEdge)
											{
												kernelValue += planesInput[i, l, k] * kernelInteger[m];
											}
										}
									}

									planesIntermediate[i, j, k] = (UInt32)(kernelValue >> kernelIntegerShift);

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										if (CheckStop())
										{
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}
					}
					break;

				#endregion

				#region Bpp64Floating

				case BitDepth.Bpp64Floating:
					{
						Double[, ,] planesInput = pictureInput.Data64Floating;
						Double[, ,] planesIntermediate = intermediateBuffer.Data64Floating;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									a = k - hRadius;
									b = k + hRadius;
									// Floating samples use the floating weights with no shift, so
									// nothing is rounded.
									Double kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (k >= xBlurBegin && k <= xBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, j, l] * kernelFloating[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											if (l >= 0 && l <= xEdge)
											{
												kernelValue += planesInput[i, j, l] * kernelFloating[m];
											}
										}
									}

									// Stored as computed; weights of mixed sign can give values
									// below zero here.
									planesIntermediate[i, j, k] = kernelValue;

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										if (CheckStop())
										{
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}

						// Column pass, as for 8 bits.
						planesInput = intermediateBuffer.Data64Floating;
						planesIntermediate = pictureOutput.Data64Floating;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									a = j - hRadius;
									b = j + hRadius;
									Double kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (j >= yBlurBegin && j <= yBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, l, k] * kernelFloating[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											if (l >= 0 && l <= yEdge)
											{
												kernelValue += planesInput[i, l, k] * kernelFloating[m];
											}
										}
									}

									planesIntermediate[i, j, k] = kernelValue;

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										if (CheckStop())
										{
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}
					}
					break;

				#endregion
			}

		#endregion

		#region jump outside calculation out of cycle

		// Reached both after the switch and from a stop, so the dispose below runs on both paths.
		stop:
			{
			}

			#endregion

			// The intermediate picture is scratch only; the output was written sample by sample
			// and keeps nothing of it.
			intermediateBuffer.Dispose();
		}

		#endregion

		#region ConvolveMirror

		/// <summary>
		/// Same two passes as ConvolveMask, but taps beyond the borders are read through
		/// Interpolator.Clamp instead of being skipped. Every output therefore sums all of the
		/// kernel's weights.
		/// </summary>
		protected override void ConvolveMirror(Picture pictureInput,
			ConvolutionKernel kernel, ref Picture pictureOutput)
		{
			Int32 width = pictureInput.Width;
			Int32 height = pictureInput.Height;

			Picture intermediateBuffer = new Picture(pictureInput.ColorSpace, pictureInput.BitDepth, width, height);

			// From 0 to 100%.
			EventArgs.Covered = 0;
			// Progress and its quantum are counted as in ConvolveMask.
			EventArgs.Total = 2 * pictureInput.Planes * width * height;

			// We must provide fluent progression but do not lose 
			// a lot of time for progress indication so we show progress
			// not after each processed pixel but after it only after
			// definite basic quantity of pixels were processed.
			Int64 eventQuant = System.Math.Max(EventArgs.Total / 50, 1);

			PerformShowProgress();

			Int32 i, j, k, l, m, a, b;

			Int32 hRadius = kernel.HRadius;
			Int32 kernelIntegerShift = kernel.KernelIntegerShift;

			Double[] kernelFloating = new Double[kernel.Width];
			Int32[] kernelInteger = new Int32[kernel.Width];

			// Only the [x, 0] weights are read, as in ConvolveMask.
			for (i = 0; i < kernel.Width; i++)
			{
				kernelFloating[i] = kernel.KernelFloating[i, 0];
				kernelInteger[i] = kernel.KernelInteger[i, 0];
			}

			#region calculation

			// Interior ranges as in ConvolveMask. No edge bounds are kept, since Clamp keeps the
			// reads inside.
			Int32 xBlurBegin = hRadius;
			Int32 yBlurBegin = hRadius;

			Int32 xBlurEnd = width - 1 - hRadius;
			Int32 yBlurEnd = height - 1 - hRadius;

			switch (pictureInput.BitDepth)
			{
				#region Bpp8

				case BitDepth.Bpp8:
					{
						Byte[, ,] planesInput = pictureInput.Data8;
						Byte[, ,] planesIntermediate = intermediateBuffer.Data8;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									a = k - hRadius;
									b = k + hRadius;
									Int32 kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (k >= xBlurBegin && k <= xBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, j, l] * kernelInteger[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											// Here l may run below 0 or past width - 1; Clamp(l,
											// width) turns it into an index within the row.
											kernelValue += planesInput[i, j, Interpolator.Clamp(l, width)] * kernelInteger[m];
										}
									}

									// The full weight sum applies at every pixel, so a flat area
									// keeps its value right up to the borders.
									planesIntermediate[i, j, k] = (Byte)(kernelValue >> kernelIntegerShift);

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										if (CheckStop())
										{
											// Leaves both passes; the output holds only what was
											// written before the stop.
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}

						// Column pass: the row result is now read and the output written.
						planesInput = intermediateBuffer.Data8;
						planesIntermediate = pictureOutput.Data8;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									a = j - hRadius;
									b = j + hRadius;
									Int32 kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (j >= yBlurBegin && j <= yBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, l, k] * kernelInteger[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											// Same as for rows, bounded by height.
											kernelValue += planesInput[i, Interpolator.Clamp(l, height), k] * kernelInteger[m];
										}
									}

									planesIntermediate[i, j, k] = (Byte)(kernelValue >> kernelIntegerShift);

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										if (CheckStop())
										{
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}
					}
					break;

				#endregion

				#region Bpp16

				case BitDepth.Bpp16:
					{
						UInt16[, ,] planesInput = pictureInput.Data16;
						UInt16[, ,] planesIntermediate = intermediateBuffer.Data16;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									a = k - hRadius;
									b = k + hRadius;
									// Int32 suffices for 16-bit samples, as in ConvolveMask.
									Int32 kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (k >= xBlurBegin && k <= xBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, j, l] * kernelInteger[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, j, Interpolator.Clamp(l, width)] * kernelInteger[m];
										}
									}

									planesIntermediate[i, j, k] = (UInt16)(kernelValue >> kernelIntegerShift);

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										if (CheckStop())
										{
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}

						// Column pass, as for 8 bits.
						planesInput = intermediateBuffer.Data16;
						planesIntermediate = pictureOutput.Data16;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									a = j - hRadius;
									b = j + hRadius;
									Int32 kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (j >= yBlurBegin && j <= yBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, l, k] * kernelInteger[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, Interpolator.Clamp(l, height), k] * kernelInteger[m];
										}
									}

									planesIntermediate[i, j, k] = (UInt16)(kernelValue >> kernelIntegerShift);

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										if (CheckStop())
										{
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}
					}
					break;

				#endregion

				#region Bpp32

				case BitDepth.Bpp32:
					{
						UInt32[, ,] planesInput = pictureInput.Data32;
						UInt32[, ,] planesIntermediate = intermediateBuffer.Data32;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									a = k - hRadius;
									b = k + hRadius;
									// Int64 because a UInt32 sample times an Int32 weight is
									// already an Int64 in C#.
									Int64 kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (k >= xBlurBegin && k <= xBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, j, l] * kernelInteger[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, j, Interpolator.Clamp(l, width)] * kernelInteger[m];
										}
									}

									planesIntermediate[i, j, k] = (UInt32)(kernelValue >> kernelIntegerShift);

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										if (CheckStop())
										{
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}

						// Column pass, as for 8 bits.
						planesInput = intermediateBuffer.Data32;
						planesIntermediate = pictureOutput.Data32;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									a = j - hRadius;
									b = j + hRadius;
									Int64 kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (j >= yBlurBegin && j <= yBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, l, k] * kernelInteger[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, Interpolator.Clamp(l, height), k] * kernelInteger[m];
										}
									}

									planesIntermediate[i, j, k] = (UInt32)(kernelValue >> kernelIntegerShift);

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										if (CheckStop())
										{
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}
					}
					break;

				#endregion

				#region Bpp64Floating

				case BitDepth.Bpp64Floating:
					{
						Double[, ,] planesInput = pictureInput.Data64Floating;
						Double[, ,] planesIntermediate = intermediateBuffer.Data64Floating;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									a = k - hRadius;
									b = k + hRadius;
									// Floating weights, no shift, nothing rounded.
									Double kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (k >= xBlurBegin && k <= xBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, j, l] * kernelFloating[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, j, Interpolator.Clamp(l, width)] * kernelFloating[m];
										}
									}

									planesIntermediate[i, j, k] = kernelValue;

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										if (CheckStop())
										{
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}

						// Column pass, as for 8 bits.
						planesInput = intermediateBuffer.Data64Floating;
						planesIntermediate = pictureOutput.Data64Floating;

						for (i = 0; i < pictureInput.Planes; i++)
						{
							for (j = 0; j < height; j++)
							{
								for (k = 0; k < width; k++)
								{
									a = j - hRadius;
									b = j + hRadius;
									Double kernelValue = 0;

									// On the main part of the image as kernel may be
									// iterated via no clamping and for the edge - loop
									// with check (kernels are small enough so we do not
									// loose much time on iterating both types of areas)

									if (j >= yBlurBegin && j <= yBlurEnd)
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, l, k] * kernelFloating[m];
										}
									}
									else
									{
										for (l = a, m = 0; l <= b; l++, m++)
										{
											kernelValue += planesInput[i, Interpolator.Clamp(l, height), k] * kernelFloating[m];
										}
									}

									planesIntermediate[i, j, k] = kernelValue;

									// Calculate progress for two iterations and provide it as result value.

									if (EventArgs.Covered % eventQuant == 0)
									{
										if (CheckStop())
										{
											goto stop;
										}

										PerformShowProgress();
									}

									EventArgs.Covered++;
								}
							}
						}
					}
					break;

				#endregion
			}

		#endregion

		#region jump outside calculation out of cycle

		// Reached after the switch and from a stop alike.
		stop:
			{
			}

			#endregion

			// Disposed on every path that gets here, stopped or not.
			intermediateBuffer.Dispose();
		}

		#endregion
	}

	#endregion
}
