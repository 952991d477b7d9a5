/*
 * Record takes a cumulative byte count at an elapsed time on the caller's clock. BytesPerSecond
 * divides the byte growth between the oldest and newest kept samples by the time between them.
 * Both members share one lock.
 */
namespace Velneria;

// Speed is measured over a rolling window of recent samples instead of the average since the
// transfer began, so the rate responds to current network behavior.
public sealed class TransferRateMeter {
	private readonly TimeSpan window;
	private readonly Queue<(TimeSpan Elapsed, long Bytes)> samples = [];
	private readonly object gate = new();
	private (TimeSpan Elapsed, long Bytes) last;

	public TransferRateMeter(TimeSpan? window = null) {
		this.window = window ?? TimeSpan.FromSeconds(5);
	}

	public void Record(TimeSpan elapsed, long totalBytes) {
		lock(gate) {
			// Skip readings closer than 100 ms to the previous one so the rolling window spans
			// multiple readings and a single sample cannot dominate the rate.
			if(samples.Count > 0 && elapsed - last.Elapsed < TimeSpan.FromMilliseconds(100))
				return;

			last = (elapsed, totalBytes);
			samples.Enqueue(last);
			// At least two samples are always kept. With a 5 s window and samples at 0, 2, 4 and 6
			// s, the one at 0 is dropped because 6 − 0 > 5, and the one at 2 stays because 6 − 2 =
			// 4.
			while(samples.Count > 2 && elapsed - samples.Peek().Elapsed > window)
				samples.Dequeue();
		}
	}

	public double BytesPerSecond {
		get {
			lock(gate) {
				if(samples.Count < 2) return 0;
				var first = samples.Peek();
				var measured = last.Elapsed - first.Elapsed;
				// Spans under half a second report 0 instead of a jumpy estimate.
				if(measured < TimeSpan.FromSeconds(.5)) return 0;
				// A byte count that went down gives 0 rather than a negative rate. For example,
				// 1,000,000 bytes over 2 s gives 500,000.
				return Math.Max(0, last.Bytes - first.Bytes) / measured.TotalSeconds;
			}
		}
	}
}
