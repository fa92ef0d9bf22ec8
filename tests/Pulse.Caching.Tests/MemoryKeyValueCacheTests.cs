/*
 * Tests MemoryKeyValueCache directly: add and set rules, appends beyond a value's first size,
 * 8-byte counters, missing keys, and expiry after one second.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Pulse.Caching.Tests
{
	public class MemoryKeyValueCacheTests
	{
		private readonly MemoryKeyValueCache _cache = new MemoryKeyValueCache();

		[Fact]
		public void AddSetGetAndMultiGet()
		{
			CheckAddSetGetAndMultiGet(_cache);
		}

		/// <summary>
		/// The same calls for either store.
		/// </summary>
		internal static void CheckAddSetGetAndMultiGet(IKeyValueCache cache)
		{
			cache.Add("a", new byte[] { 1 }, 0);
			cache.Set("b", new byte[] { 2 }, 0);
			cache.Set("b", new byte[] { 3 }, 0);

			Assert.Equal(new byte[] { 1 }, cache.Get("a").ToArray());
			var values = cache.MultiGet("b", "missing", "a");
			Assert.Equal(new byte[] { 3 }, values[0].ToArray());
			Assert.Null(values[1].Array);
			Assert.Equal(new byte[] { 1 }, values[2].ToArray());
			Assert.Throws<ItemNotAddedException>(() => cache.Add("a", new byte[] { 4 }, 0));
		}

		[Fact]
		public void AppendGrowsValuePastItsCapacity()
		{
			_cache.Set("k", new byte[] { 1, 2 }, 0);
			_cache.Append("k", new byte[] { 3 });
			// The value grows from 2 bytes to 3, then 6, then 7, and each append adds to the end.
			_cache.Append("k", new byte[] { 4, 5, 6 });
			_cache.Append("k", new byte[] { 7 });

			Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7 }, _cache.Get("k").ToArray());
		}

		[Fact]
		public void IncrementAndDecrementCounter()
		{
			// Counters are 8-byte longs in BitConverter's layout, and the final check shows the
			// stored bytes themselves hold 4.
			_cache.Set("n", BitConverter.GetBytes(5L), 0);

			Assert.Equal(6, _cache.Increment("n"));
			Assert.Equal(5, _cache.Decrement("n"));
			Assert.Equal(4, _cache.Decrement("n"));
			Assert.Equal(4, BitConverter.ToInt64(_cache.Get("n").ToArray()));
		}

		[Fact]
		public void MissingKeyThrowsOnAppendAndIncrement()
		{
			Assert.Throws<KeyNotFoundException>(() => _cache.Append("missing", new byte[] { 1 }));
			Assert.Throws<KeyNotFoundException>(() => _cache.Increment("missing"));
		}

		[Fact]
		public void ExpiredKeyReadsAsMissing()
		{
			foreach (var key in new[] { "get", "multi", "append", "add" })
			{
				_cache.Set(key, new byte[] { 1 }, 1);
			}
			_cache.Set("count", BitConverter.GetBytes(1L), 1);
			// Incrementing before the wait shows that a counter update doesn't keep the key alive
			// past its one-second life.
			_cache.Increment("count");
			// 1100 ms gives the 1-second expiry a margin. After it, every key reads as missing,
			// and Add succeeds on the expired key.
			Thread.Sleep(1100);

			Assert.Null(_cache.Get("get").Array);
			Assert.Null(_cache.MultiGet(new[] { "multi" })[0].Array);
			Assert.Throws<KeyNotFoundException>(() => _cache.Append("append", new byte[] { 2 }));
			_cache.Add("add", new byte[] { 3 }, 0);
			Assert.Equal(new byte[] { 3 }, _cache.Get("add").ToArray());
			Assert.Throws<KeyNotFoundException>(() => _cache.Increment("count"));
		}
	}
}
