using System.Globalization;
using System.Resources;

namespace LyncIntegration
{
    /// <summary>The texts of Labels.resx.</summary>
    internal static class Labels
    {
        private static readonly ResourceManager Resources = new ResourceManager("LyncIntegration.Labels", typeof(Labels).Assembly);

        internal static string UNABLE_TO_START_SOFTPHONE
        {
            get { return Resources.GetString("UNABLE_TO_START_SOFTPHONE", CultureInfo.CurrentUICulture); }
        }

        internal static string SET_PRESENCE_ENABLED_HEADLINE
        {
            get { return Resources.GetString("SET_PRESENCE_ENABLED_HEADLINE", CultureInfo.CurrentUICulture); }
        }

        internal static string SET_PRESENCE_ENABLED_TOOLTIP
        {
            get { return Resources.GetString("SET_PRESENCE_ENABLED_TOOLTIP", CultureInfo.CurrentUICulture); }
        }
    }
}
