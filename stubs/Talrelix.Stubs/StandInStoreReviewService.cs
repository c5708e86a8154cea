// Stand-in for the operating system's store review sheet (Mac App Store / Microsoft Store rating request),
// which this build has not. It is available and records each request in the trace log instead of showing the sheet.
using System.Diagnostics;
using Talrelix.Desktop.Services;

namespace Talrelix.Stubs;

public sealed class StandInStoreReviewService : IStoreReviewService
{
    private int _requestCount;

    public bool IsAvailable => true;

    public bool TryRequestReview()
    {
        var count = Interlocked.Increment(ref _requestCount);
        Trace.TraceInformation("Store review requested (stand-in) at {0:O}; {1} request(s) so far.", DateTimeOffset.Now, count);
        return true;
    }
}
