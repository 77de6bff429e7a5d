using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using MTUSDKNET;

namespace BCRUtility
{
    public enum MSG_BOX_TYPE
    {
        INFO,
        WARNING,
        ERROR,
        OKCANCEL,
        YESNO
    }

    public static class utils
    {
        /// <summary>
        /// The log text for a failed operation, laid out as the other operation status lines.
        /// </summary>
        public static string getOperationMessage(string operation, string device, string status)
        {
            return "[Operation Status]: OPERATION ERROR: " + operation + "]\n"
                + "[Operation Detail]: " + status + "\n"
                + "[Device Detail]: " + device;
        }

        /// <summary>
        /// True for a well-formed absolute URL.
        /// </summary>
        public static bool isValidUrl(string url)
        {
            return !string.IsNullOrEmpty(url) && Uri.IsWellFormedUriString(url, UriKind.Absolute);
        }

        /// <summary>
        /// Opens the URL in the default browser.
        /// </summary>
        public static void launchWebPage(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    public static class Global
    {
        public static readonly Dictionary<DeviceFeature, string> DeviceFeatures = readableNames<DeviceFeature>();
        public static readonly Dictionary<FeatureStatus, string> FeatureStatuses = readableNames<FeatureStatus>();

        /// <summary>
        /// A name for every value of the enum, its member name split into words ("eScanBarCode"
        /// gives "Scan Bar Code").
        /// </summary>
        private static Dictionary<T, string> readableNames<T>() where T : struct, Enum
        {
            return Enum.GetValues<T>().Distinct().ToDictionary(v => v,
                v => Regex.Replace(Regex.Replace(v.ToString(), "^e(?=[A-Z])", ""), "(?<=[a-z])(?=[A-Z])", " "));
        }
    }
}
