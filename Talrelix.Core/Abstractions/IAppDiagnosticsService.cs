/*
 * Contract for usage diagnostics: start and stop the service, record foreground and background
 * changes and successful actions by action type and execution mode, capture unhandled exceptions,
 * and send feedback or a like/dislike vote. Each send returns a delivery result.
 */
using Talrelix.Core.Models;

namespace Talrelix.Core.Abstractions;

public interface IAppDiagnosticsService
{
    bool IsEnabled { get; }

    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
    Task RecordForegroundedAsync(CancellationToken cancellationToken = default);
    Task RecordBackgroundedAsync(CancellationToken cancellationToken = default);
    Task RecordSuccessfulActionAsync(
        RewriteActionType actionType,
        ActionExecutionMode executionMode,
        CancellationToken cancellationToken = default);
    void CaptureUnhandledException(Exception exception);
    Task<DiagnosticDeliveryResult> SendFeedbackAsync(
        FeedbackRequest feedback,
        CancellationToken cancellationToken = default);
    Task<DiagnosticDeliveryResult> SendAppLikeAsync(bool liked, CancellationToken cancellationToken = default);
}
