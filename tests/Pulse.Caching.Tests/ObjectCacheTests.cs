/*
 * Tests ObjectCache over a MemoryKeyValueCache, with Item as the cached type. It covers single
 * objects, lists with null entries, a malformed list value written straight to the store, trimming
 * on Append, and resizing a missing list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Pulse.Caching.Tests
{
	/// <summary>
	/// One text, written as BinaryWriter writes a string.
	/// </summary>
	public class Item : IObjectCacheable
	{
		public string Text;

		public void ReadBytes(Stream s)
		{
			Text = new BinaryReader(s).ReadString();
		}

		public void WriteBytes(Stream s)
		{
			new BinaryWriter(s).Write(Text);
		}

		/// <summary>
		/// Null texts become null items, so lists with gaps can be built.
		/// </summary>
		public static Item[] Of(params string[] texts)
		{
			return texts.Select(t => t == null ? null : new Item { Text = t }).ToArray();
		}

		public static string[] Texts(IEnumerable<Item> items)
		{
			return items.Select(i => i?.Text).ToArray();
		}
	}

	public class ObjectCacheTests
	{
		/// <summary>
		/// Kept beside the ObjectCache so a test can write raw bytes under a key. xUnit builds a
		/// new instance for each test, so each test starts empty.
		/// </summary>
		private readonly MemoryKeyValueCache _store = new MemoryKeyValueCache();
		private readonly ObjectCache _cache;

		public ObjectCacheTests()
		{
			_cache = new ObjectCache(_store);
		}

		[Fact]
		public void ObjectsSetGetAndMultiGet()
		{
			_cache.Add("a", new Item { Text = "x" }, 0);
			_cache.Set("b", new Item { Text = "y" }, 0);

			Assert.Equal("x", _cache.Get<Item>("a").Text);
			Assert.Equal(new[] { "y", null, "x" }, Item.Texts(_cache.MultiGet<Item>(new[] { "b", "missing", "a" })));
		}

		[Fact]
		public void ListsKeepNullItems()
		{
			_cache.Add("l", Item.Of("x", null, "y"), 0);
			// An empty list reads back as empty, while a missing key gives a null list.
			_cache.Set("e", Item.Of(), 0);

			Assert.Equal(new[] { "x", null, "y" }, Item.Texts(_cache.ListGet<Item>("l")));
			var lists = _cache.MultiListGet<Item>(new[] { "e", "missing", "l" });
			Assert.Empty(lists[0]);
			Assert.Null(lists[1]);
			Assert.Equal(new[] { "x", null, "y" }, Item.Texts(lists[2]));
		}

		[Fact]
		public void ListWithWrongLengthPrefixThrows()
		{
			// Writes a 4-byte int prefix of 4, one item and a zero byte. ListGet must reject this
			// with InvalidDataException and not return a partial list.
			var ms = new MemoryStream();
			ms.Write(BitConverter.GetBytes(4));
			new Item { Text = "ab" }.WriteBytes(ms);
			ms.WriteByte(0);
			_store.Set("bad", ms.ToArray(), 0);

			Assert.Throws<InvalidDataException>(() => _cache.ListGet<Item>("bad"));
		}

		[Fact]
		public void AppendTrimsToNewestItemsPastOneAndAHalfMaxSize()
		{
			// With maxSize 2 the limit is 3 items. The list holds 1, 2, 3 untrimmed, the fourth
			// append trims it to the newest 2, and the fifth brings it back to 3.
			_cache.Set("l", Item.Of("1"), 0);
			_cache.Append("l", new Item { Text = "2" }, maxSize: 2);
			_cache.Append("l", new Item { Text = "3" }, maxSize: 2);
			Assert.Equal(new[] { "1", "2", "3" }, Item.Texts(_cache.ListGet<Item>("l")));

			_cache.Append("l", new Item { Text = "4" }, maxSize: 2);
			Assert.Equal(new[] { "3", "4" }, Item.Texts(_cache.ListGet<Item>("l")));
			_cache.Append("l", new Item { Text = "5" }, maxSize: 2);
			Assert.Equal(new[] { "3", "4", "5" }, Item.Texts(_cache.ListGet<Item>("l")));
		}

		[Fact]
		public void ResizeListOfMissingKeyThrows()
		{
			Assert.Throws<KeyNotFoundException>(() => _cache.ResizeList("missing", 1));
		}
	}
}
