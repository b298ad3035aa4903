/*
 * Drives the procedures through the test host, which opens a call with three inputs plus an output
 * parameter, runs the procedure and reads parameter 4 back. The tests cover the reported version,
 * split and format results, concurrent splits of a fresh input, error reporting, and the
 * performance counters.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

public unsafe class ProcedureTests
{
    delegate int Procedure(srv_proc* pSrvProc);

    /// <summary>
    /// Requires return value 0, and closes the call even when the assertion or the output read
    /// throws.
    /// </summary>
    static string Call(Procedure procedure, object input, object pattern, object third)
    {
        srv_proc* call = OdsHost.Open(input, pattern, third);
        try
        {
            Assert.Equal(0, procedure(call));
            return OdsHost.Output(call);
        }
        finally
        {
            OdsHost.Close(call);
        }
    }

    [Fact]
    public void VersionIsOds70()
    {
        // Program decodes this as version 7.0.0: the top byte gives the major, the next byte the
        // minor, and the low 16 bits the build.
        Assert.Equal(0x07000000u, Module.__GetXpVersion());
    }

    [Fact]
    public void SplitGivesEachPieceAndNullPastTheEnd()
    {
        Assert.Equal("a", Call(Module.xp_regex_split, "a,b,c", ",", 0));
        Assert.Equal("c", Call(Module.xp_regex_split, "a,b,c", ",", 2));
        // Pieces are 0-based, so the three pieces use indexes 0 to 2 and index 3 gives null.
        Assert.Null(Call(Module.xp_regex_split, "a,b,c", ",", 3));
    }

    [Fact]
    public void FormatExpandsTheFirstMatchAndGivesNullWithNone()
    {
        Assert.Equal("425-555-1212", Call(Module.xp_regex_format, "(425) 555-1212",
            @"^\((\d{3})\) (\d{3})-(\d{4})$", "$1-$2-$3"));
        // Numbered groups come before named ones, so $1 is the digit "2" and ${key} is "b", giving
        // "b=2".
        Assert.Equal("b=2", Call(Module.xp_regex_format, "a=1 b=2", @"(?<key>b)=(\d)", "${key}=$1"));
        Assert.Null(Call(Module.xp_regex_format, "abc", @"\d", "$0"));
    }

    [Fact]
    public void SplitsOfOneNewInputAtOnceAllSucceed()
    {
        // Each round uses a new GUID, so the four threads, released together by the barrier, all
        // split an input not seen before.
        for (int round = 0; round < 1000; round++)
        {
            string input = Guid.NewGuid().ToString();
            Barrier start = new Barrier(4);
            string[] outputs = new string[4];
            Thread[] threads = new Thread[4];
            for (int i = 0; i < threads.Length; i++)
            {
                int n = i;
                threads[n] = new Thread(() =>
                {
                    start.SignalAndWait();
                    // An exception's message is stored instead, so it fails the equality check and
                    // shows what went wrong.
                    try { outputs[n] = Call(Module.xp_regex_split, input, "-", 1); }
                    catch (Exception e) { outputs[n] = e.Message; }
                });
                threads[n].Start();
            }
            foreach (Thread thread in threads)
            {
                thread.Join();
            }
            // Piece 1 is the GUID's second hyphen-separated group.
            Assert.All(outputs, output => Assert.Equal(input.Split('-')[1], output));
        }
    }

    /// <summary>
    /// The cases are an unbalanced pattern, a missing third parameter (two values add no output
    /// parameter either), and a null input.
    /// </summary>
    [Theory]
    [InlineData(new object[] { "a,b", "(", 0 }, "parsing")]
    [InlineData(new object[] { "a,b", "," }, "srv_paraminfo FAILED. paramNumber was 3")]
    [InlineData(new object[] { null, ",", 0 }, "input")]
    public void AFailedCallSendsOneErrorMessage(object[] parameters, string message)
    {
        srv_proc* call = OdsHost.Open(parameters);
        try
        {
            Assert.Equal(1, Module.xp_regex_split(call));
            Assert.Contains(message, OdsHost.Message(call, 0));
            // Exactly one message: no second one is sent.
            Assert.Null(OdsHost.Message(call, 1));
            Assert.Equal(0x2 | 0x1, OdsHost.DoneStatus(call));
        }
        finally
        {
            OdsHost.Close(call);
        }
    }

    static long Counter(string name)
    {
        return new PerformanceCounter("xp_regex", name, true).RawValue;
    }

    [Fact]
    public void CallsAndSplitCachesAreCounted()
    {
        // Runs the counters' static constructor first, so the baselines below read existing
        // counters.
        RuntimeHelpers.RunClassConstructor(typeof(CPerfCounters).TypeHandle);
        long calls = Counter("Total Calls"), misses = Counter("Split Cache Misses"), hits = Counter("Split Cache Hits");
        string input = Guid.NewGuid().ToString();
        Call(Module.xp_regex_split, input, "-", 0);
        long creations = Counter("Split Cache Creations");
        Call(Module.xp_regex_split, input, "-", 0);
        // A cache that the collector took between the two splits is made anew, and the second misses.
        long rebuilt = Counter("Split Cache Creations") - creations;
        Call(Module.xp_regex_format, "a", "a", "$0");
        // Every procedure call counts, including the format call.
        Assert.Equal(calls + 3, Counter("Total Calls"));
        Assert.Equal(misses + 1 + rebuilt, Counter("Split Cache Misses"));
        Assert.Equal(hits + 1 - rebuilt, Counter("Split Cache Hits"));
        Assert.True(Counter("Split Cache Creations") >= 1);
    }
}
