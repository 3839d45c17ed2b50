/*
 * Before the main window opens, hands the license loader the per-user data folder and delegates
 * that read and write an install value in the registry.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace FileSorter;

public partial class App : Application
{
    private const string RegistryKey = @"Software\FitSort";

    /// <summary>Per-user data folder (%LOCALAPPDATA%\FitSort).</summary>
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FitSort");

    protected override void OnStartup(StartupEventArgs e)
    {
        // readRegistry yields null when the key or its string value is missing; writeRegistry
        // creates the key if needed and disposes it after writing.
        License.Load(DataFolder,
            readRegistry: () => Registry.CurrentUser.OpenSubKey(RegistryKey)?.GetValue("Install") as string,
            writeRegistry: value =>
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
                key.SetValue("Install", value);
            });
        base.OnStartup(e);
    }
}
