/*
 * Joined from SyncInitialUpload.2.cs (a repeat of SyncInitialUpload kept out of the build), where
 * this record stands beside the repeat; SyncSnapshotLoader and SyncCycle use it.
 */
namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>What the drain learned from the snapshot pages it offered.</summary>
public sealed record SnapshotOutcome(bool Offered, bool Completed, long AsOfSequence, int Rows, IReadOnlyList<long> FailedSequences);
