/*
 * Holds the debug output folder and the image scaling used by debug output, and checks that the
 * folder exists and the scaling lies between 0 and 1.
 */
using System.IO;

using ComponentOwl.Core;
using CalneDor.Core.Pictures;

namespace CalneDor.SharpStitch {
  public sealed class SharpStitchDebugInfo : IDebugInfo {
    public const string DefaultPath          = @"c:\debug\";
    public const double DefaultImageScaling  = 1.0 / 4.0;

    private readonly string _path;

    private readonly double _imageScaling;


    public string Path {
      get {
        return _path;
      }
    }

    public double ImageScaling {
      get {
        return _imageScaling;
      }
    }


    public SharpStitchDebugInfo() : this(DefaultPath, DefaultImageScaling) {
    }

    public SharpStitchDebugInfo(string path, double imageScaling) {
      Checks.CheckPathExists(path, Resources.PathArgument);
      Checks.CheckDouble(imageScaling, 0, 1.0, Resources.ImageScalingArgument);
      // Combining with a space and trimming it again leaves the path ending in a separator, so
      // "c:\debug" becomes "c:\debug\" and file names can be appended directly.
      _path = System.IO.Path.Combine(path, " ").TrimEnd(' ');
      _imageScaling = imageScaling;
    }
  }
}
