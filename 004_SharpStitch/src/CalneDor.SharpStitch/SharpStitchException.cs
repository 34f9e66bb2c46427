/*
 * Exception type for the stitcher, with the standard constructors, including the serialization
 * constructor that a [Serializable] exception needs to be rebuilt after deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace CalneDor.SharpStitch {
  [ Serializable ]
  public class SharpStitchException : ApplicationException {
    public SharpStitchException() {
    }

    public SharpStitchException(string message) : base(message) {
    }

    public SharpStitchException(string message, Exception innerException) : base(message, innerException) {
    }

    protected SharpStitchException(SerializationInfo info, StreamingContext context) : base(info, context) {
    }
  }
}
