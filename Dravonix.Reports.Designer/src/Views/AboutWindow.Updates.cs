/*
 * Runs an update check, showing progress and the result in the updates tab and opening the update
 * dialog when a newer release exists.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dravonix.Reports.Designer.Localization;

namespace Dravonix.Reports.Designer.Views;

public partial class AboutWindow : Window
{
    private async void CheckUpdatesAsync()
    {
        Tabs.SelectedIndex = 2;
        CheckUpdatesButton.IsEnabled = false;
        UpdateProgress.IsVisible = true;
        UpdateStatus.Text = L.T("Buscando actualizaciones…");

        try
        {
            var info = await UpdateFlow.CheckNowAsync();
            // A null result covers both being current and being offline, so one message serves
            // both.
            if (info is null)
            {
                UpdateStatus.Text = L.T("Ya tienes la versión más reciente, o no hay conexión a internet.");
                return;
            }
            UpdateStatus.Text = L.F("Hay una versión nueva: {0}.", info.LatestVersion.ToString(3));
            await UpdateFlow.ShowDialogAsync(this, info, App.Settings);
        }
        finally
        {
            // Runs even if the check or dialog throws, so the button always comes back.
            UpdateProgress.IsVisible = false;
            CheckUpdatesButton.IsEnabled = true;
        }
    }
}
