/*
 * Registers a Windows performance counter category named xp_regex and opens writable handles to
 * its five counters in public static fields, which CSplitter increments for cache hits, misses and
 * creations. The static constructor runs once, on first use of the class. It removes any old
 * category, describes the counters, creates the category, and only then opens each counter, since
 * opening needs the category to exist.
 */
using System;
using System.Diagnostics;

using BOOL=System.Boolean;

public class CPerfCounters
{
    public static PerformanceCounter cacheHitsCounter;
    public static PerformanceCounter cacheMissCounter;
    public static PerformanceCounter cacheCreateCounter;
    public static PerformanceCounter totalCallsCounter;
    public static PerformanceCounter totalCallsPerSecCounter;

	static CPerfCounters()
	{
		// Create Performance Counter Category
        // Delete previously created category if needed:
        
        if (PerformanceCounterCategory.Exists("xp_regex"))
        {
            // Deleting first lets the counters below be registered afresh, because
            // PerformanceCounterCategory.Create throws when the category name already exists.
            PerformanceCounterCategory.Delete("xp_regex");
        }

		CounterCreationDataCollection ccdc = new CounterCreationDataCollection();

		CounterCreationData splitCacheHitsCounter;
		splitCacheHitsCounter = new CounterCreationData("Split Cache Hits", 
			"Total split cache hits", PerformanceCounterType.NumberOfItems32);
		ccdc.Add(splitCacheHitsCounter);

		CounterCreationData splitCacheMissesCounter;
		splitCacheMissesCounter = new CounterCreationData("Split Cache Misses", 
			"Total split cache misses", PerformanceCounterType.NumberOfItems32);
		ccdc.Add(splitCacheMissesCounter);						

		CounterCreationData splitCacheCreationsCounter;
		splitCacheCreationsCounter = new CounterCreationData("Split Cache Creations", 
			"Total times a new split cache has been created", PerformanceCounterType.NumberOfItems32);
		ccdc.Add(splitCacheCreationsCounter);						

		CounterCreationData xpRegexCallsCounter;
		xpRegexCallsCounter = new CounterCreationData("Total Calls", 
			"Total times xp_regex_... has been called", PerformanceCounterType.NumberOfItems32);
		ccdc.Add(xpRegexCallsCounter);						
		
		// This rate type divides the change in raw count between two samples by the elapsed time,
		// so one Increment per call is enough to report calls per second.
		CounterCreationData xpRegexCallsPerSecCounter;
		xpRegexCallsPerSecCounter = new CounterCreationData("Total Calls/s", 
			"Total times xp_regex_... has been called per second", 
			PerformanceCounterType.RateOfCountsPerSecond32);
		ccdc.Add(xpRegexCallsPerSecCounter);						
		
		// Create the category.
		PerformanceCounterCategory.Create("xp_regex", 
			"Monitor the xp_regex Extended Stored Procedure", ccdc);

		// Set up counters for writing.
		cacheHitsCounter = new PerformanceCounter("xp_regex", "Split Cache Hits", false);
		// Passing false opens the counter for writing; each name must match a CounterCreationData
		// name above exactly.
		cacheMissCounter = new PerformanceCounter("xp_regex", "Split Cache Misses", false);
		cacheCreateCounter = new PerformanceCounter("xp_regex", "Split Cache Creations", false);
		totalCallsCounter = new PerformanceCounter("xp_regex", "Total Calls", false);
		totalCallsPerSecCounter = new PerformanceCounter("xp_regex", "Total Calls/s", false);
	}       
}
