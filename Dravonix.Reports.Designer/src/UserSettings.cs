using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Dravonix.Reports.Designer {
    /// <summary>
    /// Per-user designer preferences, persisted as JSON in
    /// %AppData%/Dravonix/ReportDesigner/settings.json (see <see cref="FilePath"/>). Load/save are
    /// deliberately forgiving: a missing or corrupt file, or a file we can't write, should never
    /// block the app from starting up or closing, so those paths trace and carry on with
    /// defaults rather than throwing.
    /// </summary>
    public sealed class UserSettings {
        /// <summary>
        /// One instance reused for reading and writing; indented output keeps the file readable by
        /// hand.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        /// <summary>Selected skin's id; see SkinCatalog.Find.</summary>
        public string SkinId { get; set; } = "dravonix-claro";

        /// <summary>Selected language's code.</summary>
        public string Language { get; set; } = "es";

        /// <summary>Report-structure panel visibility, restored on next launch.</summary>
        public bool ExplorerOpen { get; set; } = true;

        /// <summary>Properties panel visibility, restored on next launch.</summary>
        public bool PropertiesOpen { get; set; } = true;

        /// <summary>Grid size in millimeters.</summary>
        public double GridSizeMm { get; set; }

        /// <summary>Whether to snap to multiples of GridSizeMm.</summary>
        public bool SnapToGrid { get; set; } = true;

        /// <summary>Whether to snap to ruler guides.</summary>
        public bool SnapToGuides { get; set; } = true;

        /// <summary>Last zoom used on a report, restored on next launch.</summary>
        public double Zoom { get; set; } = 1.0;

        /// <summary>"Show canvas grid" state, restored on next launch.</summary>
        public bool ShowGrid { get; set; } = true;

        /// <summary>
        /// Version string (e.g. "1.0.1") the user chose to skip: the silent startup check does not
        /// prompt again for this exact version, but a later version still prompts as usual.
        /// </summary>
        public string? SkippedVersion { get; set; }

        /// <summary>
        /// Path of a downloaded installer, launched and cleared on the next app shutdown
        /// (see <see cref="UpdateFlow.RunPendingInstaller"/>).
        /// </summary>
        public string? PendingInstallerPath { get; set; }

        /// <summary>
        /// Manifest address that replaces <see cref="UpdateConfig"/>'s fixed one for every update
        /// check, e.g. "http://127.0.0.1:8765/manifest.json" for a test server on this machine.
        /// </summary>
        public string? UpdateManifestUrl { get; set; }

        /// <summary>
        /// Recomputed on every access; nothing is cached.
        /// </summary>
        public static string FilePath {
            get {
                // Create: without it a new user's missing ~/.config gives "" and the file would land in
                // the working directory.
                var folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData, System.Environment.SpecialFolderOption.Create);
                return System.IO.Path.Combine(folder, "Dravonix", "ReportDesigner", "settings.json");
            }
        }

        public static UserSettings Load() {
            try {
                if (File.Exists(FilePath)) {
                    // A file holding just "null" yields defaults. Properties absent from the JSON
                    // keep their initializer values, so GridSizeMm stays 0.
                    return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new UserSettings();
                }
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
                Trace.WriteLine("[Settings] No se pudo leer la configuración: " + ex.Message);
            }
            // Also the result when no file exists yet, as on first launch.
            return new UserSettings();
        }

        public void Save() {
            try {
                // Creates the folder on first save; this is a no-op when it already exists.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                Trace.WriteLine("[Settings] No se pudo guardar la configuración: " + ex.Message);
            }
        }
    }
}
