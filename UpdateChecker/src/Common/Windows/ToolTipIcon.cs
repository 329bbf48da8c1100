namespace Common.Windows
{
    /// <summary>
    ///   Specifies an identifier for an icon to be displayed in the ToolTip window.
    /// </summary>
    public enum ToolTipIcon
    {
        /// <summary>
        /// No icon is displayed.
        /// </summary>
        None = 0,

        /// <summary>
        /// An information icon is displayed.
        /// </summary>
        Info = 1,

        /// <summary>
        /// A warning icon is displayed.
        /// </summary>
        Warning = 2,

        /// <summary>
        /// An error icon is displayed.
        /// </summary>
        Error = 3
    }
}
