/*
 * Two records: one lists session, bucket and photo external ids; the other counts deletions of
 * each.
 */
namespace IxvoRia.Api.Controllers;

public sealed record ReconcileManifestRequest(
    List<string> SessionExternalIds,
    List<string> BucketExternalIds,
    List<string> PhotoExternalIds);

public sealed record ReconcileResult(int DeletedSessions, int DeletedBuckets, int DeletedPhotos);
