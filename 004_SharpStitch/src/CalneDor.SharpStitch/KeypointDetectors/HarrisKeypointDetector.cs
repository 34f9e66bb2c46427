/*
 * Finds Harris corners in channel 0 of an 8-bit picture and returns them as keypoints for one
 * graph node. It squares and multiplies central-difference gradients into three floating-point
 * pictures, optionally smooths each with a Gaussian, and combines them into a per-pixel response.
 * Pixels above a threshold that beat all eight neighbours become keypoints, which may then get
 * subpixel refinement and an orientation from a blurred copy of the input. Settings come from
 * EventArgs.Data, which must be HarrisKeypointDetectorData, and stop requests are polled after
 * each convolution job.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ComponentOwl.Core;
using CalneDor.Core.Imaging.Commands;
using CalneDor.Core.Imaging.Jobs;
using CalneDor.Core.Pictures;
using CalneDor.SharpStitch;
using MathNet.Numerics.LinearAlgebra;

/// <summary>
/// Represents the Detector object for detecting keypoints in the image using Harris Corner response.
/// </summary>
internal sealed class HarrisKeypointDetector : KeypointDetector
{
    /// <summary>
    /// Initializes a new instance of the detector for the given graph node.
    /// </summary>
    public HarrisKeypointDetector(GraphNode graphNode)
        : base(graphNode)
    {
    }

    /// <summary>
    /// Returns true after a full run and false when a stop request is seen; keypoints is assigned
    /// on every return path, and every early exit returns it empty.
    /// </summary>
    protected override bool DetectKeypoints(int indexNode, Picture pictureInput, out ReadOnlyCollection<Keypoint> keypoints)
    {
        Checks.CheckNotNull(EventArgs, "EventArgs");
        Checks.CheckType(EventArgs.Data, typeof(HarrisKeypointDetectorData), "EventArgs.Data");
        HarrisKeypointDetectorData harrisKeypointData =
            EventArgs.Data as HarrisKeypointDetectorData;

        int width = pictureInput.Width;
        int height = pictureInput.Height;
        // Capacity for one entry per pixel, an upper bound on how many corners the scan can add.
        List<Keypoint> keypointList = new List<Keypoint>(width * height);

        // Detects Harris keypoints with given parameters.
        Picture harrisMatrixAXX = new Picture(ColorSpace.Gray, BitDepth.Bpp64Floating, width, height);
        Picture harrisMatrixAYY = new Picture(ColorSpace.Gray, BitDepth.Bpp64Floating, width, height);
        Picture harrisMatrixAXY = new Picture(ColorSpace.Gray, BitDepth.Bpp64Floating, width, height);

        // Compute the second moment matrix components.
        byte[,,] inputData = pictureInput.Data8;
        double[,,] dataAXX = harrisMatrixAXX.Data64Floating;
        double[,,] dataAYY = harrisMatrixAYY.Data64Floating;
        double[,,] dataAXY = harrisMatrixAXY.Data64Floating;
        // Starts at 1 and ends one short of each edge so the x±1 and y±1 reads stay inside the
        // picture; border entries are never written by this loop.
        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                // Byte operands promote to int, so the difference can be negative; neighbours 100
                // and 60 give dx = (100 - 60) * 0.5 = 20, and AXX = 400.
                double dx = (inputData[0, y, x + 1] - inputData[0, y, x - 1]) * 0.5;
                double dy = (inputData[0, y + 1, x] - inputData[0, y - 1, x]) * 0.5;
                dataAXX[0, y, x] = dx * dx;
                dataAYY[0, y, x] = dy * dy;
                dataAXY[0, y, x] = dx * dy;
            }
        }

        // At full debug level each component is copied, normalized and written as a 16-bit PNG
        // whose name carries indexNode, leaving the working pictures unchanged.
        if (DebugUtils.DebugLevel == DebugLevel.Full)
        {
            Picture tmpHarrisMatrix = new Picture(ColorSpace.Gray, BitDepth.Bpp64Floating, width, height);

            harrisMatrixAXX.CopyTo(tmpHarrisMatrix);
            tmpHarrisMatrix.Normalize();
            tmpHarrisMatrix.SaveImage(String.Format(((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path + "HarrisMatrixAXX.{0}.png", indexNode), SupportedImageFormat.Png, BitDepth.Bpp16);

            harrisMatrixAYY.CopyTo(tmpHarrisMatrix);
            tmpHarrisMatrix.Normalize();
            tmpHarrisMatrix.SaveImage(String.Format(((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path + "HarrisMatrixAYY.{0}.png", indexNode), SupportedImageFormat.Png, BitDepth.Bpp16);

            harrisMatrixAXY.CopyTo(tmpHarrisMatrix);
            tmpHarrisMatrix.Normalize();
            tmpHarrisMatrix.SaveImage(String.Format(((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path + "HarrisMatrixAXY.{0}.png", indexNode), SupportedImageFormat.Png, BitDepth.Bpp16);

            tmpHarrisMatrix.Dispose();
        }

        // Smooth each component with gaussian filter.

        if (harrisKeypointData.Sigma > MathNet.Numerics.Precision.DoublePrecision) // checks if sigma > 0
        {
            // Each component gets its own output picture; after all three jobs succeed these
            // replace the unsmoothed pictures.
            Picture gauss1 = new Picture(ColorSpace.Gray, BitDepth.Bpp64Floating, width, height);
            Picture gauss2 = new Picture(ColorSpace.Gray, BitDepth.Bpp64Floating, width, height);
            Picture gauss3 = new Picture(ColorSpace.Gray, BitDepth.Bpp64Floating, width, height);

            // Create gaussian kernel.
            ConvolutionKernel gaussKernel = ConvolutionKernel.Create(
                ConvolutionKernelType.Gaussian2D, ConvolutionKernel.GetRadius(harrisKeypointData.Sigma));
            // One kernel and job data serve all three components, so they are smoothed
            // identically.
            ConvolutionJobData gaussJobData = new ConvolutionJobData(gaussKernel);

            // Create gaussian filter job.
            ConvolutionJob gaussFilterJob = ConvolutionJob.FromConvolutionMethod(ConvolutionMethod.Spatial2D);
            // Lets the running job poll this detector's stop state; the handler is removed again
            // on each exit from this block.
            gaussFilterJob.CheckStopEvent += OnCheckStop;

            // Smooth first component.
            gaussFilterJob.InputItems = new ReadOnlyPictureItemCollection(new Picture[] { harrisMatrixAXX });
            gaussFilterJob.OutputItems = new PictureItemCollection(new Picture[] { gauss1 });
            gaussFilterJob.Start(gaussJobData);
            // No keypoints exist yet, so stopping here returns false with an empty list.
            if (CheckStop())
            {
                gaussFilterJob.CheckStopEvent -= OnCheckStop;
                harrisMatrixAXX.Dispose();
                harrisMatrixAYY.Dispose();
                harrisMatrixAXY.Dispose();
                keypoints = keypointList.AsReadOnly();
                return false;
            }

            // Smooth second component.
            gaussFilterJob.InputItems = new ReadOnlyPictureItemCollection(new Picture[] { harrisMatrixAYY });
            gaussFilterJob.OutputItems = new PictureItemCollection(new Picture[] { gauss2 });
            gaussFilterJob.Start(gaussJobData);
            if (CheckStop())
            {
                gaussFilterJob.CheckStopEvent -= OnCheckStop;
                harrisMatrixAXX.Dispose();
                harrisMatrixAYY.Dispose();
                harrisMatrixAXY.Dispose();
                keypoints = keypointList.AsReadOnly();
                return false;
            }

            // Smooth third component.
            gaussFilterJob.InputItems = new ReadOnlyPictureItemCollection(new Picture[] { harrisMatrixAXY });
            gaussFilterJob.OutputItems = new PictureItemCollection(new Picture[] { gauss3 });
            gaussFilterJob.Start(gaussJobData);
            if (CheckStop())
            {
                gaussFilterJob.CheckStopEvent -= OnCheckStop;
                harrisMatrixAXX.Dispose();
                harrisMatrixAYY.Dispose();
                harrisMatrixAXY.Dispose();
                keypoints = keypointList.AsReadOnly();
                return false;
            }

            // The unsmoothed pictures are disposed before their variables are repointed; the data
            // arrays must then be fetched again or later loops would read the disposed pictures.
            gaussFilterJob.CheckStopEvent -= OnCheckStop;
            harrisMatrixAXX.Dispose();
            harrisMatrixAYY.Dispose();
            harrisMatrixAXY.Dispose();

            harrisMatrixAXX = gauss1;
            harrisMatrixAYY = gauss2;
            harrisMatrixAXY = gauss3;
            dataAXX = harrisMatrixAXX.Data64Floating;
            dataAYY = harrisMatrixAYY.Data64Floating;
            dataAXY = harrisMatrixAXY.Data64Floating;
        }

        // Fill the matrix of response.
        Picture harrisResponse = new Picture(ColorSpace.Gray, BitDepth.Bpp64Floating, width, height);
        double[,,] dataResponse = harrisResponse.Data64Floating;
        double k = harrisKeypointData.K;
        // Minimum response a pixel needs to become a corner candidate.
        double feasibleHarrisResponse = harrisKeypointData.Threshold;

        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                double axx = dataAXX[0, y, x];
                double ayy = dataAYY[0, y, x];
                double axy = dataAXY[0, y, x];
                // Harris response det - k·trace²: axx = ayy = 4, axy = 0, k = 0.04 gives 16 -
                // 0.04·64 = 13.44, while an edge with axx = 16, ayy = 0 gives -10.24.
                dataResponse[0, y, x] = axx * ayy - axy * axy -
                                        k * (axx + ayy) * (axx + ayy);
            }
        }

        if (DebugUtils.DebugLevel == DebugLevel.Full)
        {
            Picture tmpHarrisResponse = new Picture(ColorSpace.Gray, BitDepth.Bpp64Floating, width, height);

            harrisResponse.CopyTo(tmpHarrisResponse);
            tmpHarrisResponse.Normalize();
            tmpHarrisResponse.SaveImage(String.Format(((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path + "HarrisResponse.{0}.png", indexNode), SupportedImageFormat.Png, BitDepth.Bpp16);

            tmpHarrisResponse.Dispose();
        }

        // With orientation enabled, candidates stay PatchRadius pixels from the border so the
        // orientation patch lies inside the image; otherwise 1 keeps the 3x3 comparison in bounds.
        int detectionMargin = harrisKeypointData.AssignOrientation ? harrisKeypointData.PatchRadius : 1;
        // Find corners
        for (int y = detectionMargin; y < height - detectionMargin; y++)
        {
            for (int x = detectionMargin; x < width - detectionMargin; x++)
            {
                double curValue = dataResponse[0, y, x];
                // The comparison with neighbours is strict, so two equal adjacent maxima are both
                // rejected and a flat plateau yields no keypoint. The list count at insertion is
                // passed as the second constructor argument.
                if (curValue >= feasibleHarrisResponse &&
                    curValue > dataResponse[0, y - 1, x - 1] &&
                    curValue > dataResponse[0, y, x - 1] &&
                    curValue > dataResponse[0, y + 1, x - 1] &&
                    curValue > dataResponse[0, y - 1, x] &&
                    curValue > dataResponse[0, y + 1, x] &&
                    curValue > dataResponse[0, y - 1, x + 1] &&
                    curValue > dataResponse[0, y, x + 1] &&
                    curValue > dataResponse[0, y + 1, x + 1])
                    keypointList.Add(new Keypoint(indexNode, keypointList.Count, x, y) { Strength = (float)curValue });
            }
        }

        // Detect subpixel location and filter out some unstable points
        if (harrisKeypointData.InterpolateExtrema)
        {
            // Allocate memory for filtered list of keypoints
            List<Keypoint> filteredKeypointList = new List<Keypoint>(keypointList.Count);

            // Create 2x1 vectors and 2x2 matrices
            Vector<double> d = new MathNet.Numerics.LinearAlgebra.Double.DenseVector(2);
            // Holds the second derivatives of the response at the candidate, rebuilt for each
            // keypoint.
            Matrix<double> dd = new MathNet.Numerics.LinearAlgebra.Double.DenseMatrix(2, 2);
            Vector<double> off = new MathNet.Numerics.LinearAlgebra.Double.DenseVector(2);

            // For each corner detect the subpixel location and filter our some unstable keypoints
            foreach (Keypoint kpt in keypointList)
            {
                // Locations are still whole pixel positions here, so the casts lose nothing.
                int x = (int)kpt.Location.X;
                int y = (int)kpt.Location.Y;
                // Twice the centre value, used in each second difference f(+1) + f(-1) - 2f(0).
                double vv = 2.0 * dataResponse[0, y, x];
                d[0] = (dataResponse[0, y, x + 1] - dataResponse[0, y, x - 1]) * 0.5;
                d[1] = (dataResponse[0, y + 1, x] - dataResponse[0, y - 1, x]) * 0.5;
                // Example: left 8, centre 10, right 6 gives 6 + 8 - 20 = -6.
                dd[0, 0] = dataResponse[0, y, x + 1] + dataResponse[0, y, x - 1] - vv;
                dd[1, 1] = dataResponse[0, y + 1, x] + dataResponse[0, y - 1, x] - vv;
                dd[0, 1] = dd[1, 0] =
                    (dataResponse[0, y + 1, x + 1] + dataResponse[0, y - 1, x - 1] - dataResponse[0, y + 1, x - 1] - dataResponse[0, y - 1, x + 1]) * 0.25;
                // Newton step H⁻¹·g to the quadratic extremum; a point whose offset reaches half a
                // pixel on either axis is dropped, and kept points move by -off to the subpixel
                // location.
                off = dd.Inverse() * d;
                if (Math.Abs(off[0]) < 0.5 && Math.Abs(off[1]) < 0.5)
                {
                    kpt.Location = new Point(x - off[0], y - off[1], 1.0);
                    filteredKeypointList.Add(kpt);
                }
            }
            // Ensure this new list to be the keypoint list
            keypointList = filteredKeypointList;
        }

        // Calculate orientations
        if (harrisKeypointData.AssignOrientation && keypointList.Count != 0)
        {
            // Create new picture to save source image with some blurring
            Picture sourceImage = new Picture(ColorSpace.Gray, BitDepth.Bpp8, width, height);
            // Patch side length; margin 4 gives size 9, a blur kernel parameter of about 12.73 and
            // 81 samples per keypoint.
            int size = (detectionMargin << 1) + 1;
            ConvolutionKernel kernelBlurringConvolution = ConvolutionKernel.Create(
                ConvolutionKernelType.Gaussian2D, (size * Math.Sqrt(2)));
            ConvolutionJobData jobDataBlurringConvolution = new ConvolutionJobData(kernelBlurringConvolution);
            ConvolutionJob convolutionJob2 = ConvolutionJob.FromConvolutionMethod(ConvolutionMethod.Spatial2D);
            convolutionJob2.CheckStopEvent += OnCheckStop;
            // The original input, not any Harris picture, is blurred for the orientation estimate.
            convolutionJob2.InputItems = new ReadOnlyPictureItemCollection(new Picture[] { pictureInput });
            convolutionJob2.OutputItems = new PictureItemCollection(new Picture[] { sourceImage });
            convolutionJob2.Start(jobDataBlurringConvolution);
            convolutionJob2.CheckStopEvent -= OnCheckStop;

            if (DebugUtils.DebugLevel == DebugLevel.Full)
            {
                sourceImage.SaveImage(String.Format(((SharpStitchDebugInfo)DebugUtils.DebugInfo).Path + "SharedData.{0}.png", indexNode), SupportedImageFormat.Png, BitDepth.Bpp8);
            }

            // Stopping after the blur returns false with an empty collection, discarding the
            // corners already found.
            if (CheckStop())
            {
                harrisMatrixAXX.Dispose();
                harrisMatrixAYY.Dispose();
                harrisMatrixAXY.Dispose();
                harrisResponse.Dispose();
                sourceImage.Dispose();
                keypoints = new ReadOnlyCollection<Keypoint>(new Keypoint[] { });
                return false;
            }

            // Create interpolator
            Interpolator interpolator = Interpolator.FromType(InterpolatorType.Bilinear);
            byte[,,] data8 = sourceImage.Data8;

            // Number of points in the local environment
            int numPoints = size * size;

            // For each corner calculate the orientation in its local environment
            foreach (Keypoint kpt in keypointList)
            {
                // Assigning orientation
                Point kptLoc = kpt.Location;
                // Sum of per-sample gradient angles over the square patch centred on the keypoint.
                double radiansX = 0.0;
                // Steps by whole pixels from the possibly fractional location, giving size samples
                // per axis.
                for (double y = (kptLoc.Y - (detectionMargin)); y <= kptLoc.Y + detectionMargin; y++)
                {
                    for (double x = (kptLoc.X - (detectionMargin)); x <= kptLoc.X + (detectionMargin); x++)
                    {
                        double mx = (interpolator.GetValue8(data8, 0, x + 1, y, width, height) - interpolator.GetValue8(data8, 0, x - 1, y, width, height)) * 0.5;
                        double my = (interpolator.GetValue8(data8, 0, x, y + 1, width, height) - interpolator.GetValue8(data8, 0, x, y - 1, width, height)) * 0.5;
                        // Each Atan2 result lies in [-π, π], so the mean lies there too.
                        radiansX = radiansX + Math.Atan2(my, mx);
                    }
                }

                // Ensure data stored in range [0 .. 2PI]
                kpt.Orientation = (float)(radiansX / numPoints + Math.PI);
            }

            // Dispose blurred source picture
            sourceImage.Dispose();
        }

        // Dispose temporary pictures
        harrisMatrixAXX.Dispose();
        // Covers the smoothed pictures when smoothing ran, because the variables were repointed.
        harrisMatrixAYY.Dispose();
        harrisMatrixAXY.Dispose();
        harrisResponse.Dispose();
        // Returns the filtered list when subpixel refinement ran, otherwise all detected corners.
        keypoints = keypointList.AsReadOnly();
        return true;
    }

    /// <summary>
    /// Adapter matching the convolution job's CheckStopEvent, forwarding to the detector's own
    /// CheckStop.
    /// </summary>
    private bool OnCheckStop()
    {
        return CheckStop();
    }
}
