/*
 * Re-exports colours and helpers under a second class name. Apart from the hex blue, each member
 * forwards to or copies the matching CalbedexUtil member, so changes in behaviour belong there.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Common.Utilities
{
    /// <summary>
    /// The colours of the shared views, and the helpers they share with CalbedexUtil.
    /// </summary>
    public static class DaluxUtil
    {
        public static readonly Color DaluxBlueColor = Color.FromHex("#0079C1");
        /// <summary>
        /// These copies are taken once, when this class is initialised. Color and uint are value
        /// types, so a later reassignment of the CalbedexUtil fields would not show here.
        /// </summary>
        public static readonly Color DaluxGreenColor = CalbedexUtil.CalbedexGreenColor;
        public static readonly Color DaluxDarkGreenColor = CalbedexUtil.CalbedexDarkGreenColor;
        public static readonly Color DaluxBackgroundColor = CalbedexUtil.CalbedexBackgroundColor;
        public static readonly uint InfoColorUint = CalbedexUtil.InfoColorUint;

        public static bool ContainsWords(string search, params string[] texts) => CalbedexUtil.ContainsWords(search, texts);

        public static string GetUpdatedText(bool updating, DateTime? lastUpdated) => CalbedexUtil.GetUpdatedText(updating, lastUpdated);

        public static void ReportError(Exception e) => CalbedexUtil.ReportError(e);

        public static void ReportError(Task task) => CalbedexUtil.ReportError(task);
    }
}
