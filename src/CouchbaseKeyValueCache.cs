/*
 * Stores raw byte arrays in a Couchbase bucket through a client built once in the constructor, and
 * maps the client's results onto the shared cache contract. A refused add raises
 * ItemNotAddedException, a failed append raises KeyNotFoundException, and a missing key reads back
 * as a segment whose Array is null.
 */
using System;
using System.Collections.Generic;
using Couchbase;
using Couchbase.Configuration;

namespace Pulse.Caching
{
	/// <summary>
	/// Both stores raise this when Add is refused, for example because the key is already present.
	/// </summary>
	[Serializable]
	public class ItemNotAddedException : Exception
	{
		public ItemNotAddedException()
		{
		}

		public ItemNotAddedException(string message) : base(message)
		{
		}

		public ItemNotAddedException(string message, Exception inner) : base(message, inner)
		{
		}

		protected ItemNotAddedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}

	public class CouchbaseKeyValueCache : IKeyValueCache
	{

		private CouchbaseClient _client;

		public CouchbaseKeyValueCache()
		{
			// The connection settings are fixed here, so every instance uses the same bucket.
			var config = new CouchbaseClientConfiguration();
			config.Bucket = "default";
			config.BucketPassword = "";
			config.Urls.Add(new Uri("http://localhost:8091/pools/default"));
			_client = new CouchbaseClient(config);
		}

		public void Add(string key, byte[] data, int ttl)
		{
			// StoreMode.Add stores only when the key is absent, and a false result becomes
			// ItemNotAddedException; ttl is in seconds.
			if (!_client.Store(Enyim.Caching.Memcached.StoreMode.Add, key, data, TimeSpan.FromSeconds(ttl)))
			{
				throw new ItemNotAddedException();
			}
		}

		public void Set(string key, byte[] data, int ttl)
		{
			_client.Store(Enyim.Caching.Memcached.StoreMode.Set, key, data, TimeSpan.FromSeconds(ttl));
		}

		public ArraySegment<byte> Get(string key)
		{
			object data = _client.Get(key);
			if (data != null)
		    {
                // The cast expects the stored value to be the byte array written by Add, Set or
                // Append.
                return new ArraySegment<byte>((byte[])data);
            }
            else
		    {
		        return new ArraySegment<byte>();
		    }
        }

		public void Append(string key, byte[] data)
		{
			if (!_client.Append(key, new ArraySegment<byte>(data)))
			{
				throw new KeyNotFoundException();
			}
		}

		public List<ArraySegment<byte>> MultiGet(params string[] keys)
		{
			// One call fetches all keys. A missing key has no entry, so its indexer throw becomes
			// an empty segment, and the output stays in key order.
			var data = _client.Get(keys);

            var l = new List<ArraySegment<byte>>();
		    foreach (var k in keys)
		    {
		        try
		        {
                    l.Add(new ArraySegment<byte>((byte[])data[k]));
		        }
		        catch (KeyNotFoundException)
		        {
                    l.Add(new ArraySegment<byte>());
		        }
		    }

            return l;
		}

        public long Increment(string key)
        {
            // The arguments are an initial value of 0 and a step of 1; the unsigned result is cast
            // to long.
            return (long)_client.Increment(key, 0, 1);

        }

        public long Decrement(string key)
        {
            return (long)_client.Decrement(key, 0, 1);
        }
    }
}
