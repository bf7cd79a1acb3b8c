namespace PixelLab.Common
{
    /// <summary>
    /// The buttons which can be shown in a rich message box.
    /// </summary>
    public enum MessageBoxServiceButton
    {
        /// <summary>
        /// Ok
        /// </summary>
        OK,
        /// <summary>
        /// Ok, Cancel
        /// </summary>
        OKCancel,
        /// <summary>
        /// Yes, No, Cancel
        /// </summary>
        YesNoCancel,
        /// <summary>
        /// Yes, No        
        /// </summary>
        YesNo
    }
}
