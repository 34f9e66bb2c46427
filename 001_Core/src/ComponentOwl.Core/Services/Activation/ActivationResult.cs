namespace ComponentOwl.Core.Services.Activation {
    /// <summary>
    /// The answer to an activation request.
    /// </summary>
    public enum ActivationResult {
        /// <summary>
        /// ActivateProduct reports only InvalidSerialNumber or ServerError.
        /// </summary>
        Success,
        ServerError,
        InvalidSerialNumber,
        SerialNumberBlocked,
        ActivationLimitExceeded
    }
}
