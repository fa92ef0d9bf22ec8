using System.Collections.Generic;
using Xunit;

namespace Pulse.Caching.Tests
{
	/// <summary>
	/// Needs the stand-in server of stubs/couchbase-server.sh. All in one class, so the tests run
	/// one after another: each new CouchbaseKeyValueCache empties the server.
	/// </summary>
	public class CouchbaseKeyValueCacheTests
	{
		private readonly CouchbaseKeyValueCache _cache = new CouchbaseKeyValueCache();

		[Fact]
		public void AddSetGetAndMultiGet()
		{
			_cache.Add("a", new byte[] { 1 }, 0);
			_cache.Set("b", new byte[] { 2 }, 0);
			_cache.Set("b", new byte[] { 3 }, 0);

			Assert.Equal(new byte[] { 1 }, _cache.Get("a").ToArray());
			var values = _cache.MultiGet("b", "missing", "a");
			Assert.Equal(new byte[] { 3 }, values[0].ToArray());
			Assert.Null(values[1].Array);
			Assert.Equal(new byte[] { 1 }, values[2].ToArray());
			Assert.Throws<ItemNotAddedException>(() => _cache.Add("a", new byte[] { 4 }, 0));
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
