using System;
using System.Collections.Generic;
using System.IO;

namespace Accessory.Programming.Software
{
    /// <summary>
    /// Application-wide names: the files that ship beside the exe, message texts and the
    /// connection type names.
    /// </summary>
    public static class AppConstants
    {
        #region Paths
        /// <summary>The folder of the exe, without a trailing separator.</summary>
        public static readonly string DEFAULT_INSTALL_DIR = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        /// <summary>The product list (config.xml).</summary>
        public static readonly string DEFAULT_CONFIG_FILE = DEFAULT_INSTALL_DIR + "\\config.xml";

        /// <summary>The codeplug field sheet.</summary>
        public static readonly string DEFAULT_RESOURCE_FILE = DEFAULT_INSTALL_DIR + "\\codeplug.xml";

        /// <summary>One subfolder per upgrade package.</summary>
        public static readonly string DEFAULT_UPGRADE_DIR = DEFAULT_INSTALL_DIR + "\\Upgrade";

        /// <summary>Where retrieved logs are saved.</summary>
        public static readonly string DEFAULT_LOG_DIR = DEFAULT_INSTALL_DIR + "\\Logs";

        /// <summary>
        /// HKLM subkeys of an Atmel FLIP install (32-bit, then 32-bit on 64-bit Windows); the
        /// "Path" value of the first one present has bin\batchisp.exe under it.
        /// </summary>
        public static readonly string[] FLIP_PATHS =
        {
            "SOFTWARE\\Atmel\\Flip",
            "SOFTWARE\\Wow6432Node\\Atmel\\Flip"
        };
        #endregion

        #region Texts
        public const string APP_TITLE = "APS";
        public const int INTERNAL_ERROR_ID = 1015;
        /// <summary>Separator between the parts of a tree node's text.</summary>
        public const string BULLET = " \u2022 ";
        #endregion

        #region Connection Types
        public const string COM_USB = "USB";
        public const string COM_BLUETOOTH = "BLUETOOTH";
        #endregion

        #region Voice Prompts
        /// <summary>Voice-prompt language id (as the device stores it) -> language name.</summary>
        public static readonly Dictionary<int, string> VP_LANGUAGES_DICT = new Dictionary<int, string>()
        {
            { 0, "English" },
            { 1, "French" },
            { 2, "German" },
            { 3, "Spanish" },
            { 4, "Italian" },
            { 5, "Portuguese" }
        };
        #endregion
    }
}
