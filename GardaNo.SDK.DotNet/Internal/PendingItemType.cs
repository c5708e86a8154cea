/*
 * Pending item kinds, which PendingItemMetadata stores as lowercase names.
 */
namespace GardaNo.SDK.DotNet.Internal;

internal enum PendingItemType
{
    Json,
    Upload
}
