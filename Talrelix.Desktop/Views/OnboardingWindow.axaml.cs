/*
 * Hosts the onboarding window; when given a license settings view model, it binds it as the data
 * context and runs its async initialization after the window opens.
 */
using Avalonia.Controls;
using Talrelix.Desktop.ViewModels;
using System.Threading.Tasks;

namespace Talrelix.Desktop.Views;

public sealed partial class OnboardingWindow : Window
{
  public OnboardingWindow()
  {
    InitializeComponent();
  }

  public OnboardingWindow(LicenseSettingsViewModel viewModel)
    : this()
  {
    DataContext = viewModel;
    Opened += OnOpened;
  }

  private async void OnOpened(
    object? sender,
    System.EventArgs eventArgs)
  {
    if (DataContext is LicenseSettingsViewModel viewModel)
    {
      // ConfigureAwait(true) resumes on the UI thread, so code after this await may touch the
      // window.
      await viewModel.InitializeAsync().ConfigureAwait(true);
    }
  }
}
