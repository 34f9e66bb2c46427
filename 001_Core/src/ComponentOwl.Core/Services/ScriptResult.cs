namespace ComponentOwl.Core.Services {
    /// <summary>
    /// The result codes that a script answers in its <c>errorcode</c> element.
    /// </summary>
    public enum ScriptResult {
        /// <summary>
        /// The script succeeded.
        /// </summary>
        Ok = 0,
        /// <summary>
        /// The script failed for a reason it does not specify.
        /// </summary>
        Undefined = 1
    }
}
