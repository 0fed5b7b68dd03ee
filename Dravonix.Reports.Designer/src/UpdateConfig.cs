using System;
using System.Reflection;

namespace Dravonix.Reports.Designer {
    /// <summary>
    /// Where the designer looks for newer versions, and which version it is right now.
    /// </summary>
    internal static class UpdateConfig {
        /// <summary>
        /// Single manifest address shared by the silent, on-demand and manual checks: the fixed
        /// one, unless the settings name another (<see cref="UserSettings.UpdateManifestUrl"/>).
        /// </summary>
        public static Uri ManifestUri =>
            Uri.TryCreate(App.Settings.UpdateManifestUrl, UriKind.Absolute, out var uri) ? uri : DefaultManifestUri;

        private static readonly Uri DefaultManifestUri = new("https://downloads.example/updates/report-designer.json");

        /// <summary>Assembly version of this build, e.g. "1.0.0".</summary>
        public static Version CurrentVersion => typeof(UpdateConfig).Assembly.GetName().Version ?? new Version(1, 0, 0);
    }
}
