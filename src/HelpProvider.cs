namespace Accessory.Programming.Software
{
    /// <summary>
    /// Holds the path of the help file that Main.helpMain opens.
    /// </summary>
    public static class HelpProvider
    {
        /// <summary>
        /// Full path of the compiled help file (help\APS.chm beside the exe).
        /// </summary>
        public static string HelpFileName { get; set; }
    }
}
