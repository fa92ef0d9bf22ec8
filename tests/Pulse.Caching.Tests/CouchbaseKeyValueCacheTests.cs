/*
 * Runs the shared add, set and get checks against CouchbaseKeyValueCache. It also covers append,
 * counters, persistence and ObjectCache lists, which all depend on state kept by the server.
 */
using System.Collections.Generic;
using Xunit;

namespace Pulse.Caching.Tests
{
	/// <summary>
	/// Needs the stand-in server of stubs/couchbase-server.sh; each test uses its own keys.
	/// </summary>
	public class CouchbaseKeyValueCacheTests
	{
		private readonly CouchbaseKeyValueCache _cache = new CouchbaseKeyValueCache();

		[Fact]
		public void AddSetGetAndMultiGet()
		{
			MemoryKeyValueCacheTests.CheckAddSetGetAndMultiGet(_cache);
		}

		[Fact]
		public void NewInstanceKeepsStoredData()
		{
			_cache.Set("kept", new byte[] { 1 }, 0);

			// A second instance reads the value, so the stored data lives on the server and not in
			// the instance.
			Assert.Equal(new byte[] { 1 }, new CouchbaseKeyValueCache().Get("kept").ToArray());
		}

		[Fact]
		public void AppendGrowsValueAndNeedsTheKey()
		{
			_cache.Set("k", new byte[] { 1 }, 0);
			_cache.Append("k", new byte[] { 2, 3 });

			Assert.Equal(new byte[] { 1, 2, 3 }, _cache.Get("k").ToArray());
			Assert.Throws<KeyNotFoundException>(() => _cache.Append("missing", new byte[] { 1 }));
		}

		[Fact]
		public void IncrementStartsMissingKeyAtZero()
		{
			// A missing counter starts at zero, the next increment gives 1, and a decrement
			// returns it to 0.
			Assert.Equal(0, _cache.Increment("n"));
			Assert.Equal(1, _cache.Increment("n"));
			Assert.Equal(0, _cache.Decrement("n"));
		}

		[Fact]
		public void ObjectCacheListRoundTrip()
		{
			var cache = new ObjectCache(_cache);
			cache.Set("l", Item.Of("x", null), 0);

			Assert.Equal(new[] { "x", null }, Item.Texts(cache.ListGet<Item>("l")));
		}
	}
}
