using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// SQL Server's side of one procedure call, held by the opends60 stand-in in stubs/.
/// </summary>
public static class OdsHost
{
    const Byte SRVINT4 = 0x38;
    const Byte SRVBIGVARCHAR = 0xA7;

    [DllImport("opends60")] static extern IntPtr ods_open();
    [DllImport("opends60")] static extern Int32 ods_param(IntPtr call, Byte type, Byte[] data, Int32 length, Int32 maxLength);
    [DllImport("opends60")] static extern IntPtr ods_output(IntPtr call, Int32 number);
    [DllImport("opends60")] static extern IntPtr ods_message(IntPtr call, Int32 index);
    [DllImport("opends60")] static extern Int32 ods_done(IntPtr call);
    [DllImport("opends60")] static extern void ods_close(IntPtr call);

    /// <summary>
    /// Opens a call with these parameters: an int as SRVINT4, a string (or null) as varchar. Three
    /// of them get the fourth, a varchar(8000) output.
    /// </summary>
    public static unsafe srv_proc* Open(params object[] values)
    {
        IntPtr call = ods_open();
        foreach (object value in values)
        {
            Byte[] data = value is int ? BitConverter.GetBytes((int)value)
                : value == null ? null : Encoding.Default.GetBytes((string)value);
            ods_param(call, value is int ? SRVINT4 : SRVBIGVARCHAR, data, data == null ? 0 : data.Length, 0);
        }
        if (values.Length == 3)
        {
            ods_param(call, SRVBIGVARCHAR, null, 0, 8000);
        }
        return (srv_proc*)call;
    }

    public static unsafe string Output(srv_proc* call)
    {
        return Marshal.PtrToStringAnsi(ods_output((IntPtr)call, 4));
    }

    public static unsafe string Message(srv_proc* call, int index)
    {
        return Marshal.PtrToStringAnsi(ods_message((IntPtr)call, index));
    }

    public static unsafe int DoneStatus(srv_proc* call)
    {
        return ods_done((IntPtr)call);
    }

    public static unsafe void Close(srv_proc* call)
    {
        ods_close((IntPtr)call);
    }
}
