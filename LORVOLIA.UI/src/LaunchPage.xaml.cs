/*
 * A page whose button handler opens a fixed URI with the system launcher, run through
 * TaskRunner.Track under a resource-string label.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

public sealed partial class LaunchPage : Page
{
    public LaunchPage()
    {
        InitializeComponent();
    }

    private async void OpenLogDirectoryClick(object sender, RoutedEventArgs e)
    {
        await TaskRunner.Track(ResourceStrings.Get(1061308359), async () =>
        {
            await Launcher.LaunchUriAsync(new Uri("__REMOVED__"));
        });
    }
}
