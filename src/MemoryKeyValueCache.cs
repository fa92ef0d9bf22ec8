/*
 * Keeps byte arrays in a dictionary, with every access done under a lock on that dictionary, and
 * follows the same contract as the Couchbase store inside one process. Expiry is lazy: each
 * operation first drops the key's entry if its time has passed, so stale entries stay until they
 * are touched. Append grows a backing array that has spare capacity, so repeated appends copy data
 * only when that capacity runs out. Counters are eight-byte BitConverter values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Pulse.Caching
{
	public class MemoryKeyValueCache : IKeyValueCache
	{
	    /// <summary>
	    /// Maps each key to its entry; every read and write happens inside lock(_data).
	    /// </summary>
	    private IDictionary<string, CacheEntry> _data = new Dictionary<string,CacheEntry>();


		public void Add(string key, byte[] data, int ttl)
		{
			lock (_data)
			{
				// Removing an expired entry first lets Add succeed on a key that has only lapsed;
				// Dictionary.Add then throws ArgumentException only for a live duplicate.
				RemoveIfExpired(key);
				try 
				{	
					_data.Add(key, new CacheEntry(data, ttl));
				}
                catch (ArgumentException)
                {
                    throw new ItemNotAddedException();
                }
			}
		}

		public void Set(string key, byte[] data, int ttl)
		{
			lock (_data)
			{
                // Replaces any entry and resets its expiry from ttl; the caller's array is kept by
                // reference.
                _data[key] = new CacheEntry(data, ttl);
			}
		}

		public ArraySegment<byte> Get(string key)
		{
			try
			{
		        lock (_data)
		        {
		            RemoveIfExpired(key);
		            // A missing or expired key yields a default segment with a null Array.
		            return _data[key].Value;
		        }
			}
			catch (KeyNotFoundException)
            {
                return new ArraySegment<byte>();
		    }
		}

        public long Increment(string key)
        {
            // Monitor locks are re-entrant, so the nested Get can take the same lock. Holding the
            // lock across the read and the write makes the increment atomic. A missing or expired
            // key throws KeyNotFoundException rather than starting a counter.
            lock (_data)
		    {
                var value = Get(key);
                if (value.Array == null)
                {
                    throw new KeyNotFoundException();
                }
                // Reads eight bytes from the segment start and throws on a shorter value; a value
                // stored as BitConverter.GetBytes(5L) is replaced by the bytes of 6, and 6 is
                // returned.
                var v = BitConverter.ToInt64(value.Array, value.Offset);
                // Keeps the earlier expiry, as the Couchbase store does.
                _data[key] = new CacheEntry(BitConverter.GetBytes(v + 1), 0) { ExpirationUtc = _data[key].ExpirationUtc };
		        return v + 1;
		    }
        }

        public long Decrement(string key)
        {
            lock (_data)
		    {
                // Follows the same rules as Increment for a missing key and for expiry, but
                // subtracts one.
                var value = Get(key);
                if (value.Array == null)
                {
                    throw new KeyNotFoundException();
                }
                var v = BitConverter.ToInt64(value.Array, value.Offset);
                _data[key] = new CacheEntry(BitConverter.GetBytes(v - 1), 0) { ExpirationUtc = _data[key].ExpirationUtc };
		        return v - 1;			
		    }
        }

		public void Append(string key, byte[] data)
		{
			lock (_data)
			{
                RemoveIfExpired(key);
                // The indexer throws KeyNotFoundException for a missing or expired key, matching
                // the failure of the Couchbase Append.
                var entry = _data[key];
                var l = entry.Value.Count;
                // Resize returns an entry whose Value covers the old length plus the new length,
                // with the old bytes in place; the new bytes are then copied in right after the
                // old Count.
                var resized = entry.Resize(data.Length + l);

                Array.Copy(data, 0, resized._data, l, data.Length);
                _data[key] = resized;
			}
		}

		/// <summary>
		/// Holds a value, its absolute UTC expiry and its backing array, which can be longer than
		/// Value after Resize.
		/// </summary>
		private class CacheEntry
		{
			public DateTime ExpirationUtc;
            public ArraySegment<byte> Value;

            /// <summary>
            /// Bytes past Value.Count are spare capacity for later appends.
            /// </summary>
            internal byte[] _data;

		    public CacheEntry(byte[] data, int ttl)
		    {
		        _data = data;
		        Value = new ArraySegment<byte>(_data);
		        // A ttl of 0 never expires, as in the Couchbase store.
		        ExpirationUtc = ttl == 0 ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(ttl);
		    }

            /// <summary>
            /// Leaves every field unset; Resize fills each one.
            /// </summary>
            public CacheEntry()
		    {
		    }

		    /// <summary>
		    /// Starts from the current array, so the new entry shares that array when it already
		    /// has room. Otherwise capacity at least doubles: an 8-byte array asked for 9 becomes
		    /// Math.Max(9, 16) = 16 bytes. Array.Resize copies the old bytes across.
		    /// </summary>
		    public CacheEntry Resize(int length)
		    {
                var entry = new CacheEntry();
                entry._data = this.Value.Array;
               
                entry.Value = this.Value;
		        entry.ExpirationUtc = this.ExpirationUtc;

                while (entry._data.Length < length)
                {
                    Array.Resize(ref entry._data, Math.Max(length, entry._data.Length * 2));
                }

                entry.Value = new ArraySegment<byte>(entry._data, 0, length);

                return entry;
            }

            
		}

		/// <summary>
		/// A single lock covers all keys, so every result comes from one state of the dictionary.
		/// The output follows the order of keys, with an empty segment for each missing or expired
		/// key.
		/// </summary>
		public List<ArraySegment<byte>> MultiGet(string[] keys)
		{
           
		    var l = new List<ArraySegment<byte>>(keys.Length);
            lock (_data)
            {
                foreach (var key in keys)
                {
                    RemoveIfExpired(key);
                    try
                    {
                        l.Add(_data[key].Value);
                    } catch (KeyNotFoundException)
                    {
                        l.Add(new ArraySegment<byte>());
                    }
                }
            }
		    return l;
		}

		/// <summary>
		/// Drops the entry of key once its expiry has passed, so it reads as missing. Call it
		/// holding the lock on _data.
		/// </summary>
		private void RemoveIfExpired(string key)
		{
			if (_data.TryGetValue(key, out var entry) && entry.ExpirationUtc <= DateTime.UtcNow)
			{
				_data.Remove(key);
			}
		}
	}
}
