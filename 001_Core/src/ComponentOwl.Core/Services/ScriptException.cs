namespace ComponentOwl.Core.Services {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents an exception that can occur when running scripts.
    /// </summary>
    [Serializable]
    public class ScriptException : Exception {
        #region Fields
        /// <summary>
        /// Undefined for every constructor except the one taking a ScriptResult.
        /// </summary>
        private ScriptResult result;
        #endregion

        #region Public properties
        /// <summary>
        /// Gets the script result.
        /// </summary>
        public ScriptResult Result {
            get { return this.result; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptException"/> class.
        /// </summary>
        public ScriptException() {
            // Exceptions not created from a script result code carry Undefined, which tells them
            // apart from server-reported errors.
            this.result = ScriptResult.Undefined;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public ScriptException(string message)
            : base(message) {

            this.result = ScriptResult.Undefined;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. If the <paramref name="innerException"/> parameter is not a null reference, the current exception is raised in a catch block that handles the inner exception.</param>
        public ScriptException(string message, Exception innerException)
            : base(message, innerException) {

            this.result = ScriptResult.Undefined;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptException"/> class with the specified <see cref="ScriptResult"/> and script result message.
        /// </summary>
        /// <param name="result">The <see cref="ScriptResult"/> that describes the error.</param>
        /// <param name="scriptResultMessage">The script result message that describes the error.</param>
        /// <exception cref="ArgumentException"><paramref name="result"/> specifies the <see cref="ScriptResult.Ok"/> value.</exception>
        public ScriptException(ScriptResult result, string scriptResultMessage)
            : base(scriptResultMessage) {

            // An exception carrying a success result would be contradictory, so Ok is rejected
            // here. Any other value is stored as given.
            Checks.CheckNotEqual(result, ScriptResult.Ok, "result", "Nesmí být uveden pro standardní chyby typu ScriptException.");
            this.result = result;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The System.Runtime.Serialization.SerializationInfo that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The System.Runtime.Serialization.StreamingContext that contains contextual information about the source or destination.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2", Justification = "Allow nulls.")]
        protected ScriptException(SerializationInfo info, StreamingContext context)
            : base(info, context) {

            // Result is not read from the serialization info, so a deserialized instance always
            // reports Undefined whatever the original held.
            this.result = ScriptResult.Undefined;
        }
        #endregion
    }
}
