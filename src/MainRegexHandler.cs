/*
 * Runs one regex procedure call against the host's Open Data Services handle. The call reads
 * parameters 1 to 3 into natively allocated CParameter blocks, then splits the input (mode 2) or
 * expands a match with a format (any other mode). It passes the text to output parameter 4 and
 * frees the blocks whether it succeeds or fails. Any exception becomes one error message plus an
 * error done packet, with return value 1.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

/// <summary>
/// The host's handle of one procedure call; only Open Data Services reads what it holds.
/// </summary>
public struct srv_proc
{
}

/// <summary>
/// One procedure parameter as ConstructParameter fills it.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 20)]
public struct CParameter
{
    /// <summary>
    /// Holds the address of the parameter's bytes: ParameterText reads text from it, and mode 2
    /// reads the index through it as an Int32 pointer.
    /// </summary>
    [FieldOffset(0)] public Int32 data;
    [FieldOffset(4)] public Int32 maxLength;
    [FieldOffset(8)] public Int32 length;
    [FieldOffset(12)] public Byte type;
    /// <summary>
    /// Nonzero marks a SQL NULL, for which ParameterText gives null instead of reading data.
    /// </summary>
    [FieldOffset(16)] public Int32 isNull;
}

public partial class Module
{
    const Int32 SRV_MSG_ERROR = 2;
    const Int32 SRV_NULLTERM = -1;
    const UInt16 SRV_DONE_MORE = 0x1;
    const UInt16 SRV_DONE_ERROR = 0x2;

    /// <summary>
    /// Parameters 1 to 3 are the input, the pattern and the format text (mode 1) or the 0-based
    /// index of the piece (mode 2); the result goes to output parameter 4.
    /// </summary>
    public static unsafe int MainRegexHandler(srv_proc* pSrvProc, int mode)
    {
        // Counted before any parameter is read, so failed calls are counted too.
        CPerfCounters.totalCallsCounter.Increment();
        CPerfCounters.totalCallsPerSecCounter.Increment();
        // Each starts null and is set one at a time, so if parameter 3 fails, the finally frees
        // only input and pattern.
        CParameter* input = null, pattern = null, third = null;
        try
        {
            input = NewParameter(pSrvProc, 1);
            pattern = NewParameter(pSrvProc, 2);
            third = NewParameter(pSrvProc, 3);
            string output;
            if (mode == 2)
            {
                // For example, input "a,b,c", pattern "," and index 2 give "c".
                output = CSplitter.Split(ParameterText(input), ParameterText(pattern), *((Int32*)third->data));
            }
            else
            {
                Match match = Regex.Match(ParameterText(input), ParameterText(pattern));
                // For example, "(425) 555-1212" with format "$1-$2-$3" gives "425-555-1212"; when
                // nothing matches, the output is null.
                output = match.Success ? match.Result(ParameterText(third)) : null;
            }
            // A null output gives IntPtr.Zero here.
            IntPtr ansi = Marshal.StringToHGlobalAnsi(output);
            try
            {
                SetOutputParameter(pSrvProc, (SByte*)ansi);
            }
            finally
            {
                LocalFree((void*)ansi);
            }
            return 0;
        }
        catch (Exception e)
        {
            IntPtr message = Marshal.StringToHGlobalAnsi(e.Message);
            // Sends message 50000 at severity 16, state 1, with the text read up to its
            // terminating zero.
            srv_sendmsg(pSrvProc, SRV_MSG_ERROR, 50000, 16, 1, null, 0, 0, (SByte*)message, SRV_NULLTERM);
            LocalFree((void*)message);
            // The done status is 0x2 | 0x1 = 0x3, which the tests check.
            srv_senddone(pSrvProc, SRV_DONE_ERROR | SRV_DONE_MORE, 0, 0);
            return 1;
        }
        finally
        {
            if (input != null) DeleteParameter(input, 1);
            if (pattern != null) DeleteParameter(pattern, 1);
            if (third != null) DeleteParameter(third, 1);
        }
    }

    static unsafe CParameter* NewParameter(srv_proc* pSrvProc, Int32 paramNumber)
    {
        // If construction throws, the block is deleted before rethrowing, so nothing leaks.
        CParameter* param = (CParameter*)@new((UInt32)sizeof(CParameter));
        try
        {
            return ConstructParameter(param, pSrvProc, paramNumber);
        }
        catch
        {
            delete(param);
            throw;
        }
    }

    static unsafe string ParameterText(CParameter* param)
    {
        // Reads exactly length bytes, so the text needs no terminating zero.
        return param->isNull != 0 ? null : Marshal.PtrToStringAnsi((IntPtr)param->data, param->length);
    }
}
