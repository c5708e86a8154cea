/*
 * Lists the license kinds that a debug preview can show.
 */
namespace Talrelix.Desktop.ViewModels;

internal enum DebugLicensePreview
{
    StandardPurchase,
    SupporterPurchase,
    CloudSubscription,
    CloudTopUp
}
