// Stand-in for Plugin.StoreReview: there is no store here; a review request is written to the console log.
using System;
using System.Threading.Tasks;

namespace Plugin.StoreReview
{
	public interface IStoreReview
	{
		Task<bool> RequestReview(bool testMode);
	}

	public class StoreReviewImplementation : IStoreReview
	{
		public Task<bool> RequestReview(bool testMode)
		{
			Console.WriteLine("[StoreReview] RequestReview" + (testMode ? " (test mode)" : ""));
			return Task.FromResult(true);
		}
	}

	public static class CrossStoreReview
	{
		public static bool IsSupported => true;

		public static IStoreReview Current { get; } = new StoreReviewImplementation();
	}
}
