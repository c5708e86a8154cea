/*
 * Record pairing a navigation entry's id, title and icon with its view model.
 */
namespace Talrelix.Desktop.ViewModels;

public sealed record NavigationSection(string Id, string Title, string IconPath, ViewModelBase Content);
