/*
 * Connects a SQL Server extended stored procedure to managed code by declaring kernel32 heap
 * calls, msvcrt string and allocation routines, and opends60 server calls. ConstructParameter asks
 * srv_paraminfo for a parameter's size and nullness, then copies its value into a process-heap
 * buffer; DestructParameter or DeleteParameter return that buffer to the same heap.
 * SetOutputParameter writes a result string into parameter 4. xp_regex_format and xp_regex_split
 * pass mode 1 or 2 to MainRegexHandler.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

[SuppressUnmanagedCodeSecurity]
partial class Module
{
    [DllImport("kernel32")]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern unsafe Int32 HeapFree(void* heap, UInt32 flags, void* block);

    [DllImport("kernel32")]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern unsafe void* GetProcessHeap();

    [DllImport("kernel32")]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern unsafe void* HeapAlloc(void* heap, UInt32 flags, UInt32 size);

    [DllImport("opends60")]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern unsafe Int32 srv_paraminfo(srv_proc* pSrvProc, Int32 paramNumber, Byte* type, UInt32* maxLength, UInt32* length, Byte* data, Int32* isNull);

    [DllImport("msvcrt")]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern unsafe UInt32 strlen(SByte* text);

    [DllImport("opends60")]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern unsafe Int32 srv_paramsetoutput(srv_proc* pSrvProc, Int32 paramNumber, Byte* data, UInt32 length, Int32 isNull);

    [DllImport("msvcrt", EntryPoint = "free")]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern unsafe void delete(void* block);

    [DllImport("kernel32")]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern unsafe void* LocalFree(void* block);

    [DllImport("opends60")]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern unsafe Int32 srv_sendmsg(srv_proc* pSrvProc, Int32 type, Int32 number, Byte severity, Byte state, SByte* procedure, Int32 procedureLength, UInt16 line, SByte* message, Int32 messageLength);

    [DllImport("opends60")]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern unsafe Int32 srv_senddone(srv_proc* pSrvProc, UInt16 status, UInt16 command, Int32 count);

    [DllImport("msvcrt", EntryPoint = "malloc")]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern unsafe void* @new(UInt32 size);

    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern unsafe Int32 d(void* p0, UInt32 p1, void* p2);

    [SpecialName]
    public static unsafe CParameter* ConstructParameter(CParameter* param, srv_proc* pSrvProc, Int32 paramNumber)
    {
        // data starts at zero so the free routines skip HeapFree when no buffer was allocated, for
        // example for a null parameter.
        param->data = 0;
        param->type = 0;
        param->maxLength = 0;
        param->length = 0;
        param->isNull = 1;
        // The first call passes a null data buffer, so only type, lengths and nullness come back;
        // the value itself is fetched once a buffer of the reported size exists.
        if (srv_paraminfo(pSrvProc, paramNumber, &param->type, (UInt32*)&param->maxLength, (UInt32*)&param->length, (Byte*)0, &param->isNull) == 0)
        {
            throw new ApplicationException(String.Format("srv_paraminfo FAILED. paramNumber was {0}", paramNumber));
        }
        if (param->isNull == 0)
        {
            // One byte more than the reported length is allocated, so a 5-byte value gets a 6-byte
            // block. The pointer is narrowed to Int32 to fit the data field, and zero marks a
            // failed allocation.
            Int32 data = (Int32)HeapAlloc(GetProcessHeap(), 0, (UInt32)(param->length + 1));
            param->data = data;
            if (data == 0)
            {
                throw new ApplicationException(String.Format("HeapAlloc() FAILED. paramNumber was {0}", paramNumber));
            }
            if (srv_paraminfo(pSrvProc, paramNumber, &param->type, (UInt32*)&param->maxLength, (UInt32*)&param->length, (Byte*)data, &param->isNull) == 0)
            {
                // The block is released before throwing, so a failed second read does not keep
                // heap memory.
                HeapFree(GetProcessHeap(), 0, (void*)param->data);
                throw new ApplicationException(String.Format("srv_paraminfo FAILED (second time). paramNumber was {0}", paramNumber));
            }
        }
        return param;
    }

    public static unsafe void DestructParameter(CParameter* param)
    {
        UInt32 data = (UInt32)param->data;
        if (data != 0)
        {
            HeapFree(GetProcessHeap(), 0, (void*)data);
        }
    }

    public static unsafe void SetOutputParameter(srv_proc* pSrvProc, SByte* lpszOutputString)
    {
        // A null string is sent as SQL NULL, with length 0 and the isNull flag 1; parameter number
        // 4 is fixed, so the procedure's fourth parameter receives the output.
        if (lpszOutputString == (SByte*)0)
        {
            if (srv_paramsetoutput(pSrvProc, 4, (Byte*)0, 0, 1) == 0)
            {
                throw new ApplicationException("srv_setoutput failed (lpszOutputString was NULL)");
            }
        }
        else
        {
            // strlen counts bytes up to the terminator and does not include it, so "abc" is sent
            // with length 3.
            UInt32 length = strlen(lpszOutputString);
            if (srv_paramsetoutput(pSrvProc, 4, (Byte*)lpszOutputString, length, 0) == 0)
            {
                throw new ApplicationException("srv_setoutput failed");
            }
        }
    }

    public static unsafe void* DeleteParameter(CParameter* param, UInt32 flags)
    {
        UInt32 data = (UInt32)param->data;
        if (data != 0)
        {
            HeapFree(GetProcessHeap(), 0, (void*)data);
        }
        // Bit 0 of flags also releases the record itself with msvcrt free, so in that case the
        // record must have come from @new (malloc); without that bit only the value buffer is
        // freed.
        if ((flags & 1) != 0)
        {
            delete((void*)param);
        }
        return (void*)param;
    }

    public static uint __GetXpVersion()
    {
        // Major version 7 sits in the top byte and the lower fields are zero, giving 0x07000000.
        return ((7 << 24) | (0 << 16) | 0);
    }

    public static unsafe int xp_regex_format(srv_proc* pSrvProc)
    {
        return Module.MainRegexHandler(pSrvProc, 1);
    }

    public static unsafe int xp_regex_split(srv_proc* pSrvProc)
    {
        return Module.MainRegexHandler(pSrvProc, 2);
    }
}
