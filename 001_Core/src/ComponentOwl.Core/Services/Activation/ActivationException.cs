/*
 * Exception for a licence that is not valid. One constructor takes a message alone, the other a
 * message and the exception that caused it.
 */
namespace ComponentOwl.Core.Services.Activation {
    using System;

    /// <summary>
    /// A licence is not valid.
    /// </summary>
    [Serializable]
    public class ActivationException : Exception {
        public ActivationException(string message)
            : base(message) {
        }

        public ActivationException(string message, Exception innerException)
            : base(message, innerException) {
        }
    }
}
