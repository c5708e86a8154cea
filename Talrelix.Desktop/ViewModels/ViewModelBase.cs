/*
 * Common base giving every view model ObservableObject's change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrelix.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject;
