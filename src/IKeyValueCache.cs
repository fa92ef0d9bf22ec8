/*
 * A key-value store for byte arrays, implemented by the Couchbase-backed and in-memory caches; a
 * miss from Get or MultiGet is a segment with a null Array.
 */
using System;
using System.Collections.Generic;

namespace Pulse.Caching
{
	public interface IKeyValueCache
	{
		void Add(string key, byte[] data, int ttl);
        void Set(string key, byte[] data, int ttl);
		ArraySegment<byte> Get(string key);
		void Append(string key, byte[] data);
		List<ArraySegment<byte>> MultiGet(params string[] keys);
        long Increment(string key);
        long Decrement(string key);
    }
}
