/*
 * One row of the drive list in the main window, built by RefreshDrives.
 */
namespace FileSorter;

/// <summary>
/// Root is the drive's root path such as "E:\", which the selection is kept by; Title is what the
/// list shows, Detail the free and total space with the file system, UsedPercent the share in use
/// from 0 to 100, and Icon a glyph for removable or fixed drives.
/// </summary>
public sealed record DriveItem(string Root, string Title, string Detail, double UsedPercent, string Icon);
