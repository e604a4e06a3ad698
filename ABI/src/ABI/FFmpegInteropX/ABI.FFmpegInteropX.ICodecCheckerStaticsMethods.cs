/*
 * Keeps one cached event source for the CodecRequired event per object, whose native add and
 * remove calls go through the object's vtable. The weak table is created lazily on first access
 * and shared by all callers.
 */
using FFmpegInteropX;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using WinRT;
#nullable enable
namespace ABI.FFmpegInteropX
{
    internal static partial class ICodecCheckerStaticsMethods
    {
        private static ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<EventHandler<global::FFmpegInteropX.CodecRequiredEventArgs>>> MakeCodecRequiredTable()
        {
            // Initializes the generic handler type before any event source for it is built.
            global::WinRT.GenericTypeInstantiations.Windows_Foundation_EventHandler_1_FFmpegInteropX_CodecRequiredEventArgs.EnsureInitialized();
            // Installs the new table only if none exists, so concurrent first callers all end up
            // with the same table.
            Interlocked.CompareExchange(ref _CodecRequired_, new(), null);
            return _CodecRequired_;
        }
        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::System.EventHandler<global::FFmpegInteropX.CodecRequiredEventArgs>>> _CodecRequired 
            => _CodecRequired_ ?? MakeCodecRequiredTable();

        internal static unsafe ABI.WinRT.Interop.EventSource<global::System.EventHandler<global::FFmpegInteropX.CodecRequiredEventArgs>> Get_CodecRequired2(global::WinRT.IObjectReference _obj, object _thisObj)
        {
            // The factory runs only when _thisObj has no entry yet, and the weak key drops that
            // entry once the object is collected.
            return _CodecRequired.GetValue(_thisObj, (key) =>
            {
                var thisPtr = _obj.ThisPtr;
                // Vtable slots 6 and 7 of the native object serve as the event's add and remove
                // functions.
                var eventSource = new ABI.WinRT.Interop.EventHandlerEventSource<global::FFmpegInteropX.CodecRequiredEventArgs>(_obj,
                    (delegate* unmanaged[Stdcall]<IntPtr, IntPtr, global::WinRT.EventRegistrationToken*, int>)((*(void***)thisPtr)[6]),
                    (delegate* unmanaged[Stdcall]<IntPtr, global::WinRT.EventRegistrationToken, int>)((*(void***)thisPtr)[7]),
                    0);
                return eventSource;
            });
        }
    }
}
