/*
 * Convolves every plane of a picture with a kernel in one pass, writing each output sample at the
 * same plane, row and column as its source. The two overrides have the same shape and differ only
 * at the borders. ConvolveMask leaves out kernel taps that fall outside the picture, while
 * ConvolveMirror passes out-of-range coordinates through Interpolator.Clamp. Integer bit depths
 * treat the kernel's integer weights as fixed point and shift the sum back down, while the
 * floating depth uses the double weights unchanged. Both report progress and can stop part way,
 * through EventArgs, CheckStop and PerformShowProgress inherited from ConvolutionJob.
 */
using System;
using ComponentOwl.Core;
using ComponentOwl.Core.Jobs;
using CalneDor.Core.Pictures;

namespace CalneDor.Core.Imaging.Jobs
{
    internal sealed class Spatial2DConvolutionJob : ConvolutionJob
    {
        /// <summary>
        /// Validates the job data type and the picture format, then reports the physical size of
        /// one picture with the given colour space, bit depth and size. jobData only has its type
        /// checked and does not change the figure.
        /// </summary>
        public override long GetMemoryCost(IJobData jobData, ColorSpace colorSpace, BitDepth bitDepth, int width,
                                           int height)
        {
            Checks.CheckType(jobData, typeof (ConvolutionJobData), "jobData");
            Checks.CheckNotEqual(colorSpace, ColorSpace.Undefined, "colorSpace", "ColorSpace.Undefined");
            Checks.CheckNotEqual(bitDepth, BitDepth.Undefined, "bitDepth", "BitDepth.Undefined");
            Checks.CheckTrue(width > 0, "width > 0");
            Checks.CheckTrue(height > 0, "height > 0");

            return Picture.GetPhysicalSize(colorSpace, bitDepth, width, height);
        }

        /// <summary>
        /// Walks plane, row and column, and sums the input samples under a window centred on each
        /// pixel. Window tap (kx, ky) is weighted by kernel[kx, ky], so the first kernel index runs
        /// along x. Taps outside the picture add nothing, so a border pixel sums only the weights
        /// that land inside. pictureOutput's arrays are indexed with the input's planes, height and
        /// width, so it must be at least that large and have the same bit depth.
        /// </summary>
        protected override void ConvolveMask(Picture pictureInput, ConvolutionKernel kernel, ref Picture pictureOutput)
        {
            int
                width = pictureInput.Width,
                height = pictureInput.Height;
            EventArgs.Covered = 0;
            EventArgs.Total = pictureInput.Planes*width*height;
            // Progress counts one unit per output sample across all planes. total50 is the step
            // between progress updates, about a fiftieth of the work and at least 1, so the modulo
            // below never divides by zero. For example, 3 planes of 100 x 100 give Total 30000 and
            // an update every 600 samples. A single 5 x 5 plane gives Total 25, so total50 is 1
            // and every sample triggers an update.
            long
                total50 = System.Math.Max(EventArgs.Total/50, 1);
            // Shows the starting state before any sample is computed.
            PerformShowProgress();

            int
                x,
                y,
                i,
                j,
                u,
                v,
                s,
                t,
                kx,
                ky;

            // Both weight tables are fetched once. The integer depths below read KernelInteger
            // with KernelIntegerShift, and only Bpp64Floating reads KernelFloating.
            double[,] kernelFloating = kernel.KernelFloating;
            int[,] kernelInteger = kernel.KernelInteger;
            int kernelIntegerShift = kernel.KernelIntegerShift;

            // The window spans hradius columns and vradius rows on each side of the centre, so it
            // is 2*hradius+1 wide and 2*vradius+1 high.
            int
                hradius = kernel.HRadius,
                vradius = kernel.VRadius;

            // Pixels with xmin <= x <= xmax and ymin <= y <= ymax have their whole window inside
            // the picture and can skip bounds checks. With width 10 and hradius 2, columns 2 to 7
            // qualify, and 0, 1, 8 and 9 take the checked path. If the picture is narrower than
            // the window, say width 3, xmax is -2 and every pixel takes the checked path.
            int
                xmin = hradius,
                ymin = vradius,
                xmax = width - 1 - hradius,
                ymax = height - 1 - vradius,
                lastHorizontal = width - 1,
                lastVertical = height - 1;

            // Each case repeats the same loops over a different sample array type. A bit depth
            // with no case falls through the switch, so the output is left untouched and only the
            // first progress report is made.
            switch (pictureInput.BitDepth)
            {
                case BitDepth.Bpp8:
                    {
                        byte[,,]
                            dataInput = pictureInput.Data8,
                            dataOutput = pictureOutput.Data8;
                        // An int holds the sum of byte samples times integer weights.
                        int value;

                        // Planes form the outer loop, so plane 0 is finished before plane 1
                        // starts. Every sum reads only the input, so the loop order does not
                        // change the results as long as input and output are separate pictures.
                        for (int n = 0; n < pictureInput.Planes; n++)
                            for (y = 0; y < height; y++)
                                for (x = 0; x < width; x++)
                                {
                                    // (i, j) and (u, v) are the inclusive top-left and
                                    // bottom-right corners of the window in input coordinates.
                                    // Near the borders they can be negative or past the last
                                    // index.
                                    i = x - hradius;
                                    j = y - vradius;
                                    u = x + hradius;
                                    v = y + vradius;

                                    value = 0;

                                    // Interior pixels sum every tap directly. The else branch
                                    // tests each row t and column s and skips taps outside the
                                    // picture. Because ky and kx advance in the loop headers
                                    // rather than inside the tests, a skipped tap still moves on
                                    // to the next weight, so weights stay aligned with their
                                    // pixels. At x = 0 with hradius 2, s runs from -2 to 2 and
                                    // only kx = 2, 3 and 4 are used.
                                    if (x >= xmin && x <= xmax && y >= ymin && y <= ymax)
                                    {
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            for (s = i, kx = 0; s <= u; s++, kx++)
                                                value += dataInput[n, t, s]*kernelInteger[kx, ky];
                                    }
                                    else
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            if (t >= 0 && t <= lastVertical)
                                                for (s = i, kx = 0; s <= u; s++, kx++)
                                                    if (s >= 0 && s <= lastHorizontal)
                                                        value += dataInput[n, t, s]*kernelInteger[kx, ky];

                                    // Integer weights are fixed point: the sum is shifted right by
                                    // KernelIntegerShift, then clamped to 0..255. With a shift of
                                    // 8, a sum of 51200 gives 200, and 70000 gives 273, which is
                                    // clamped to 255. A negative sum stays negative after the
                                    // arithmetic shift and becomes 0.
                                    dataOutput[n, y, x] = (byte) System.Math.Min(System.Math.Max(value >> kernelIntegerShift, 0), byte.MaxValue);

                                    // The stop test and progress report run only when Covered is a
                                    // multiple of total50, which includes the very first sample.
                                    // Covered is incremented after the test, so each sample is
                                    // counted once.
                                    if (EventArgs.Covered%total50 == 0)
                                    {
                                        // Stopping returns at once, so output samples after the
                                        // current one keep whatever pictureOutput held before the
                                        // call.
                                        if (CheckStop())
                                            return;

                                        PerformShowProgress();
                                    }
                                    EventArgs.Covered++;
                                }

                        return;
                    }
                case BitDepth.Bpp16:
                    {
                        ushort[,,]
                            dataInput = pictureInput.Data16,
                            dataOutput = pictureOutput.Data16;
                        // These are the same loops as the 8-bit case. ushort samples times int
                        // weights still sum in int.
                        int value;

                        for (int n = 0; n < pictureInput.Planes; n++)
                            for (y = 0; y < height; y++)
                                for (x = 0; x < width; x++)
                                {
                                    i = x - hradius;
                                    j = y - vradius;
                                    u = x + hradius;
                                    v = y + vradius;

                                    value = 0;

                                    if (x >= xmin && x <= xmax && y >= ymin && y <= ymax)
                                    {
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            for (s = i, kx = 0; s <= u; s++, kx++)
                                                value += dataInput[n, t, s]*kernelInteger[kx, ky];
                                    }
                                    else
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            if (t >= 0 && t <= lastVertical)
                                                for (s = i, kx = 0; s <= u; s++, kx++)
                                                    if (s >= 0 && s <= lastHorizontal)
                                                        value += dataInput[n, t, s]*kernelInteger[kx, ky];

                                    // The shift and clamp are the same as in the 8-bit case, with
                                    // an upper bound of 65535.
                                    dataOutput[n, y, x] = (ushort) System.Math.Min(System.Math.Max(value >> kernelIntegerShift, 0), ushort.MaxValue);

                                    if (EventArgs.Covered%total50 == 0)
                                    {
                                        if (CheckStop())
                                            return;

                                        PerformShowProgress();
                                    }
                                    EventArgs.Covered++;
                                }

                        return;
                    }
                case BitDepth.Bpp32:
                    {
                        uint[,,]
                            dataInput = pictureInput.Data32,
                            dataOutput = pictureOutput.Data32;
                        // The sum is a long here. In C#, multiplying a uint sample by an int
                        // weight promotes both operands to long, so each product is already
                        // 64-bit.
                        long value;

                        for (int n = 0; n < pictureInput.Planes; n++)
                            for (y = 0; y < height; y++)
                                for (x = 0; x < width; x++)
                                {
                                    i = x - hradius;
                                    j = y - vradius;
                                    u = x + hradius;
                                    v = y + vradius;

                                    value = 0;

                                    if (x >= xmin && x <= xmax && y >= ymin && y <= ymax)
                                    {
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            for (s = i, kx = 0; s <= u; s++, kx++)
                                                value += dataInput[n, t, s]*kernelInteger[kx, ky];
                                    }
                                    else
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            if (t >= 0 && t <= lastVertical)
                                                for (s = i, kx = 0; s <= u; s++, kx++)
                                                    if (s >= 0 && s <= lastHorizontal)
                                                        value += dataInput[n, t, s]*kernelInteger[kx, ky];

                                    // The shifted long is clamped to 0..uint.MaxValue before the
                                    // cast, so the cast cannot wrap.
                                    dataOutput[n, y, x] = (uint) System.Math.Min(System.Math.Max(value >> kernelIntegerShift, 0), uint.MaxValue);

                                    if (EventArgs.Covered%total50 == 0)
                                    {
                                        if (CheckStop())
                                            return;

                                        PerformShowProgress();
                                    }
                                    EventArgs.Covered++;
                                }

                        return;
                    }
                case BitDepth.Bpp64Floating:
                    {
                        double[,,]
                            dataInput = pictureInput.Data64Floating,
                            dataOutput = pictureOutput.Data64Floating;
                        // The floating depth sums doubles with KernelFloating weights and stores
                        // the sum as it is, with no shift and no clamp, so results can be negative
                        // or exceed the input range.
                        double value;

                        for (int n = 0; n < pictureInput.Planes; n++)
                            for (y = 0; y < height; y++)
                                for (x = 0; x < width; x++)
                                {
                                    i = x - hradius;
                                    j = y - vradius;
                                    u = x + hradius;
                                    v = y + vradius;

                                    value = 0;

                                    if (x >= xmin && x <= xmax && y >= ymin && y <= ymax)
                                    {
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            for (s = i, kx = 0; s <= u; s++, kx++)
                                                value += dataInput[n, t, s]*kernelFloating[kx, ky];
                                    }
                                    else
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            if (t >= 0 && t <= lastVertical)
                                                for (s = i, kx = 0; s <= u; s++, kx++)
                                                    if (s >= 0 && s <= lastHorizontal)
                                                        value += dataInput[n, t, s]*kernelFloating[kx, ky];

                                    dataOutput[n, y, x] = value;

                                    if (EventArgs.Covered%total50 == 0)
                                    {
                                        if (CheckStop())
                                            return;

                                        PerformShowProgress();
                                    }
                                    EventArgs.Covered++;
                                }

                        // break ends the switch and, with it, the method, just as the other cases'
                        // return does.
                        break;
                    }
            }
        }

        /// <summary>
        /// Makes the same pass as ConvolveMask, except that border pixels read every tap. Each row
        /// t and column s is passed through Interpolator.Clamp with the picture height or width
        /// before indexing, so that call must return an index inside the picture. A border sum
        /// therefore uses as many weights as an interior one. The interior fast path, the
        /// fixed-point shift and clamp, and the progress and stop handling match ConvolveMask.
        /// </summary>
        protected override void ConvolveMirror(Picture pictureInput, ConvolutionKernel kernel, ref Picture pictureOutput)
        {
            int
                width = pictureInput.Width,
                height = pictureInput.Height;
            EventArgs.Covered = 0;
            EventArgs.Total = pictureInput.Planes*width*height;
            long
                total50 = System.Math.Max(EventArgs.Total/50, 1);
            PerformShowProgress();

            int
                x,
                y,
                i,
                j,
                u,
                v,
                s,
                t,
                kx,
                ky;

            double[,] kernelFloating = kernel.KernelFloating;
            int[,] kernelInteger = kernel.KernelInteger;
            int kernelIntegerShift = kernel.KernelIntegerShift;

            int
                hradius = kernel.HRadius,
                vradius = kernel.VRadius;

            // There is no lastHorizontal or lastVertical here, since border taps are remapped
            // instead of tested.
            int
                xmin = hradius,
                ymin = vradius,
                xmax = width - 1 - hradius,
                ymax = height - 1 - vradius;

            switch (pictureInput.BitDepth)
            {
                case BitDepth.Bpp8:
                    {
                        byte[,,]
                            dataInput = pictureInput.Data8,
                            dataOutput = pictureOutput.Data8;
                        int value;

                        for (int n = 0; n < pictureInput.Planes; n++)
                            for (y = 0; y < height; y++)
                                for (x = 0; x < width; x++)
                                {
                                    i = x - hradius;
                                    j = y - vradius;
                                    u = x + hradius;
                                    v = y + vradius;
                                    value = 0;

                                    // Border pixels remap both coordinates of every tap, which
                                    // costs two Clamp calls per tap. The direct path avoids those
                                    // calls for interior pixels, whose whole window is already in
                                    // range.
                                    if (x >= xmin && x <= xmax && y >= ymin && y <= ymax)
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            for (s = i, kx = 0; s <= u; s++, kx++)
                                                value += dataInput[n, t, s]*kernelInteger[kx, ky];
                                    else
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            for (s = i, kx = 0; s <= u; s++, kx++)
                                                value += dataInput[n, Interpolator.Clamp(t, height), Interpolator.Clamp(s, width)]*
                                                         kernelInteger[kx, ky];

                                    // The fixed-point shift and clamp to 0..255 are the same as in
                                    // ConvolveMask.
                                    dataOutput[n, y, x] = (byte) System.Math.Min(System.Math.Max(value >> kernelIntegerShift, 0), byte.MaxValue);

                                    if (EventArgs.Covered%total50 == 0)
                                    {
                                        if (CheckStop())
                                            return;

                                        PerformShowProgress();
                                    }
                                    EventArgs.Covered++;
                                }

                        return;
                    }
                case BitDepth.Bpp16:
                    {
                        ushort[,,]
                            dataInput = pictureInput.Data16,
                            dataOutput = pictureOutput.Data16;
                        int value;

                        for (int n = 0; n < pictureInput.Planes; n++)
                            for (y = 0; y < height; y++)
                                for (x = 0; x < width; x++)
                                {
                                    i = x - hradius;
                                    j = y - vradius;
                                    u = x + hradius;
                                    v = y + vradius;
                                    value = 0;

                                    if (x >= xmin && x <= xmax && y >= ymin && y <= ymax)
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            for (s = i, kx = 0; s <= u; s++, kx++)
                                                value += dataInput[n, t, s]*kernelInteger[kx, ky];
                                    else
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            for (s = i, kx = 0; s <= u; s++, kx++)
                                                value += dataInput[n, Interpolator.Clamp(t, height), Interpolator.Clamp(s, width)]*
                                                         kernelInteger[kx, ky];

                                    // The upper bound here is 65535.
                                    dataOutput[n, y, x] = (ushort) System.Math.Min(System.Math.Max(value >> kernelIntegerShift, 0), ushort.MaxValue);

                                    if (EventArgs.Covered%total50 == 0)
                                    {
                                        if (CheckStop())
                                            return;

                                        PerformShowProgress();
                                    }
                                    EventArgs.Covered++;
                                }

                        return;
                    }
                case BitDepth.Bpp32:
                    {
                        uint[,,]
                            dataInput = pictureInput.Data32,
                            dataOutput = pictureOutput.Data32;
                        // A long accumulator is needed because uint times int products are 64-bit,
                        // as in ConvolveMask.
                        long value;

                        for (int n = 0; n < pictureInput.Planes; n++)
                            for (y = 0; y < height; y++)
                                for (x = 0; x < width; x++)
                                {
                                    i = x - hradius;
                                    j = y - vradius;
                                    u = x + hradius;
                                    v = y + vradius;
                                    value = 0;

                                    if (x >= xmin && x <= xmax && y >= ymin && y <= ymax)
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            for (s = i, kx = 0; s <= u; s++, kx++)
                                                value += dataInput[n, t, s]*kernelInteger[kx, ky];
                                    else
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            for (s = i, kx = 0; s <= u; s++, kx++)
                                                value += dataInput[n, Interpolator.Clamp(t, height), Interpolator.Clamp(s, width)]*
                                                         kernelInteger[kx, ky];

                                    // The long is clamped to the uint range before the cast.
                                    dataOutput[n, y, x] = (uint) System.Math.Min(System.Math.Max(value >> kernelIntegerShift, 0), uint.MaxValue);

                                    if (EventArgs.Covered%total50 == 0)
                                    {
                                        if (CheckStop())
                                            return;

                                        PerformShowProgress();
                                    }
                                    EventArgs.Covered++;
                                }

                        return;
                    }
                case BitDepth.Bpp64Floating:
                    {
                        double[,,]
                            dataInput = pictureInput.Data64Floating,
                            dataOutput = pictureOutput.Data64Floating;
                        double value;

                        for (int n = 0; n < pictureInput.Planes; n++)
                            for (y = 0; y < height; y++)
                                for (x = 0; x < width; x++)
                                {
                                    i = x - hradius;
                                    j = y - vradius;
                                    u = x + hradius;
                                    v = y + vradius;
                                    value = 0;

                                    if (x >= xmin && x <= xmax && y >= ymin && y <= ymax)
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            for (s = i, kx = 0; s <= u; s++, kx++)
                                                value += dataInput[n, t, s]*kernelFloating[kx, ky];
                                    else
                                        for (t = j, ky = 0; t <= v; t++, ky++)
                                            for (s = i, kx = 0; s <= u; s++, kx++)
                                                value += dataInput[n, Interpolator.Clamp(t, height), Interpolator.Clamp(s, width)]*
                                                         kernelFloating[kx, ky];

                                    // The double result is stored unshifted and unclamped.
                                    dataOutput[n, y, x] = value;

                                    if (EventArgs.Covered%total50 == 0)
                                    {
                                        // Returning on stop leaves the rest of the output
                                        // unwritten.
                                        if (CheckStop())
                                            return;

                                        PerformShowProgress();
                                    }
                                    EventArgs.Covered++;
                                }

                        break;
                    }
            }
        }
    }
}
