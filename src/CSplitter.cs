using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security;

using BOOL=System.Boolean;

/// <summary>
/// Caches Regex.Split results per input and pattern so repeated calls for different indexes split
/// only once.
/// </summary>
public class CSplitter
{
	/// <summary>
	/// A weak reference lets the garbage collector reclaim the whole cache under memory pressure;
	/// GetCache rebuilds it when needed.
	/// </summary>
	private static WeakReference _wrCache;
	private static object SyncRoot;

	static CSplitter()
	{
		SyncRoot = new Object();
		//init the cache
		_wrCache = new WeakReference(null);
	}

    public static string Split(string input, string regex, int index)
	{
		// The length prefix is there because input and regex are concatenated with no separator.
		// For example, "ab"+"c" gives "2:abc" while "a"+"bc" gives "1:abc", so the two keys stay
		// distinct.
		string cacheKey = (input == null ? 0 : input.Length) + ":" + input + regex;

		//get a reference to the cache
		Hashtable cache = GetCache();

		//is the string in the cache?
		if(cache.ContainsKey(cacheKey))
		{
			//increment the cache hits performance counter
			CPerfCounters.cacheHitsCounter.Increment();

			//return the appropriate piece of what we got from the cache
			string [] pieces = (string [])cache[cacheKey];
			//make sure we don't go out of range
			if(index >= pieces.Length)
				return null;

            return pieces[index];
		}
		else
		{
			//increment the cache misses performance counter
			CPerfCounters.cacheMissCounter.Increment();

			//we don't have the string in the cache,
			//add it and then return the appropriate piece
			return SplitAndCache(input, regex, cacheKey, cache, index);
		}
	}

    /// <summary>
    /// Only the fetch-or-create step is locked here; reads on the returned Hashtable happen outside
    /// SyncRoot, and SplitAndCache takes it for its add, as a Hashtable allows one writer at a time.
    /// </summary>
    private static Hashtable GetCache()
    {
        Monitor.Enter(SyncRoot);
        Hashtable cache = null;
        try {
		    //get the cache
		    cache = (Hashtable)_wrCache.Target;

		    //if the cache has been garbage collected
		    //then re-init it
		    if(cache == null)
		    {
			    // Every time the cache is rebuilt, all previously cached splits are gone.
			    cache = new Hashtable(1024);
			    _wrCache = new WeakReference(cache);
			    CPerfCounters.cacheCreateCounter.Increment();
		    }
        }
        finally {
    	    Monitor.Exit(SyncRoot);
        }
		
		//return ref to cache
		return cache;
	}

    private static string SplitAndCache(string input, string regex, 
					                    string cacheKey, Hashtable cache, int index)
    {
		//split the input string up
		string [] pieces = Regex.Split(input, regex);

		//add the string to the cache; another thread may have added the same key since the miss
		lock(SyncRoot)
			cache[cacheKey] = pieces;

		//return the appropriate piece
		if(index >= pieces.Length)
			return null;

		return pieces[index];
	}
}
