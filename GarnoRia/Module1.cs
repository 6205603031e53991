/*
 * Exposes GarnoRia to native callers through static functions that take raw UTF-16 pointers and
 * return one-byte bools. Connect creates the shared wrapper on first use, and the other functions
 * resolve the GarnoRia from that wrapper's handle and forward to the matching instance method, so
 * Connect must come first. The @new and delete pair gives FeedToString its unmanaged scratch
 * buffer.
 */
using System;
using System.Runtime.InteropServices;

internal unsafe partial class Module1 {

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern char* wcsstr(char* szToSearch, char* szSubstring);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern char* _itow(int value, char* buffer, int radix);

    /// <summary>
    /// Takes size bytes from AllocHGlobal, which throws rather than returning null when memory runs
    /// out; free the block with delete.
    /// </summary>
    public static void* @new(uint size) {
        return Marshal.AllocHGlobal(new IntPtr(size)).ToPointer();
    }

    public static void delete(void* p) {
        Marshal.FreeHGlobal(new IntPtr(p));
    }

    /// <summary>
    /// Only the first call builds the wrapper; later calls reuse one GarnoRia, whose Connect
    /// replaces its service and feeds. A null szModifiedSince becomes an empty string, so every
    /// event is read.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool Connect(char* szUserName, char* szPassword, char* szSyncUrl, char* szProxyAddress, int iProxyPort, char* szProxyUser, char* szProxyPassword, char* szCalTitles, char* szCalFeeds, char* szModifiedSince, char* sCaptchaToken, char* sCaptchaValue) {
        if (g_wrapper == null) {
            GarnoRiaWrapper* block;
            GarnoRiaWrapper* wrapper;
            block = (GarnoRiaWrapper*) @new(4);
            bool bInitialized = false;
            try {
                if (block != null) {
                    wrapper = InitializeWrapper(block);
                } else {
                    wrapper = null;
                }
                bInitialized = true;
            } finally {
                // Frees the raw block only when InitializeWrapper throws, so a failed setup leaks
                // nothing and leaves g_wrapper null for a later retry.
                if (!bInitialized) delete(block);
            }
            g_wrapper = wrapper;
        }

        // The wrapper's first int holds a GCHandle whose Target is the shared GarnoRia.
        GarnoRia garnoRia = (GarnoRia) ((GCHandle)new IntPtr(*(int*)g_wrapper)).Target;
        return garnoRia.Connect(new string(szUserName), new string(szPassword), new string(szSyncUrl), new string(szProxyAddress), iProxyPort, new string(szProxyUser), new string(szProxyPassword), new string(szCalTitles), new string(szCalFeeds), new string(szModifiedSince), sCaptchaToken, sCaptchaValue);
    }

    /// <summary>
    /// Feed and entry positions live in the instance, so repeated calls resume where the last one
    /// stopped; keep calling until it returns false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool GetEventsData(char* data, int dataSize) {
        GarnoRia garnoRia = (GarnoRia) ((GCHandle)new IntPtr(*(int*)g_wrapper)).Target;
        return garnoRia.GetEventsData(data, dataSize);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool UpdateEvent(void* @event) {
        GarnoRia garnoRia = (GarnoRia) ((GCHandle)new IntPtr(*(int*)g_wrapper)).Target;
        return garnoRia.UpdateEvent(@event);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool PublishUpdated(char* buf) {
        GarnoRia garnoRia = (GarnoRia) ((GCHandle)new IntPtr(*(int*)g_wrapper)).Target;
        return garnoRia.PublishUpdated(buf);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool PublishDeletes(char* buf) {
        GarnoRia garnoRia = (GarnoRia) ((GCHandle)new IntPtr(*(int*)g_wrapper)).Target;
        return garnoRia.PublishDeletes(buf);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool GetSyncTime(char* buf, int bufLen) {
        GarnoRia garnoRia = (GarnoRia) ((GCHandle)new IntPtr(*(int*)g_wrapper)).Target;
        return garnoRia.GetSyncTime(buf, bufLen);
    }

    /// <summary>
    /// Returns true whatever happens; the int is zeroed before the lookup, so it stays 0 if that
    /// lookup throws.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool GetLastGoogleError(int* piLastGoogleError) {
        if (piLastGoogleError != null) {
            *piLastGoogleError = 0;

            GarnoRia garnoRia = (GarnoRia) ((GCHandle)new IntPtr(*(int*)g_wrapper)).Target;
            *piLastGoogleError = garnoRia.GetLastGoogleError();
        }
        return true;
    }
}
