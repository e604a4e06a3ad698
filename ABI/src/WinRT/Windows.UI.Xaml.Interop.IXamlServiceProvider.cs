/*
 * Registers this assembly's WinRT projection when the module loads, and provides one static helper
 * class per generic WinRT interface or delegate instantiation used with FFmpegInteropX types. Each
 * helper exposes EnsureInitialized, which reads a static property whose initializer calls Init, so
 * the first read runs Init once per class under the runtime's type-initialization rules. The Init
 * bodies shown here pass static method addresses to IAsyncOperationMethods, IEnumerableMethods or
 * IEnumeratorMethods through InitRcwHelper. The delegate helpers expose an unmanaged Do_Abi_Invoke
 * entry point that forwards the native call and turns any exception into an HRESULT. The
 * completion-handler entry points also initialize their matching async-operation helper first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

#pragma warning disable CS0169

namespace WinRT
{
    /// <summary>
    /// Carries the module initializer and gives typeof a type from which to reach this assembly.
    /// </summary>
    internal static class ProjectionInitializer
    {
        /// <summary>
        /// The runtime calls a ModuleInitializer method once, before other code in this module
        /// runs, so registration happens without any caller invoking it.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        public static void InitalizeProjection()
        {
            // Registers the assembly that contains ProjectionInitializer, which is this projection
            // assembly.
            ComWrappersSupport.RegisterProjectionAssembly(typeof(ProjectionInitializer).Assembly);
        }
    }
}
namespace WinRT.GenericTypeInstantiations
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.ComponentModel;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    using global::System.Threading;
    using global::System.Threading.Tasks;
    using global::Windows.Foundation;
    using global::Windows.Foundation.Collections;
    using global::Windows.Foundation.Metadata;

    // Class Windows.Foundation.IAsyncOperation<Windows.Foundation.Collections.IVectorView<FFmpegInteropX.SubtitleStreamInfo>>
    internal static partial class Windows_Foundation_IAsyncOperation_1_Windows_Foundation_Collections_IVectorView_1_FFmpegInteropX_SubtitleStreamInfo_
    {
        /// <summary>
        /// Returns the cached flag; the call's real effect is to force the static initializer of
        /// Initialized, and therefore Init, to run on first use.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        /// <summary>
        /// Taking static method addresses needs an unsafe context, which is why Init is marked
        /// unsafe.
        /// </summary>
        private static unsafe bool Init()
        {
            // IReadOnlyList is the projected form of IVectorView, and IntPtr is the ABI type
            // because the result crosses as an interface pointer; the three addresses are handed
            // over positionally to InitRcwHelper.
            ABI.Windows.Foundation.IAsyncOperationMethods<IReadOnlyList<global::FFmpegInteropX.SubtitleStreamInfo>, global::System.IntPtr>.InitRcwHelper(&put_Completed, &get_Completed, &GetResults);
            // The value is always true; it only marks that registration ran.
            return true;
        }

        /// <summary>
        /// A get-only auto-property with an initializer is evaluated once, in the type initializer,
        /// so concurrent first calls cannot run Init twice; if Init threw, every later access would
        /// throw TypeInitializationException.
        /// </summary>
        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IVectorView<FFmpegInteropX.CharacterEncoding>
    internal static partial class Windows_Foundation_Collections_IVectorView_1_FFmpegInteropX_CharacterEncoding
    {
        /// <summary>
        /// Same once-only pattern: the first read evaluates Init() through the static property
        /// initializer of Initialized.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.IAsyncOperation<FFmpegInteropX.SubtitleParser>
    internal static partial class Windows_Foundation_IAsyncOperation_1_FFmpegInteropX_SubtitleParser
    {
        /// <summary>
        /// Forces registration for the IAsyncOperation&lt;SubtitleParser&gt; instantiation on first
        /// call.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // SubtitleParser is a runtime class, so like the other object results it crosses the
            // ABI as an IntPtr.
            ABI.Windows.Foundation.IAsyncOperationMethods<global::FFmpegInteropX.SubtitleParser, global::System.IntPtr>.InitRcwHelper(&put_Completed, &get_Completed, &GetResults);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IVectorView<FFmpegInteropX.AudioStreamInfo>
    internal static partial class Windows_Foundation_Collections_IVectorView_1_FFmpegInteropX_AudioStreamInfo
    {
        public static bool EnsureInitialized() => Initialized;
        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.IAsyncOperation<Boolean>
    internal static partial class Windows_Foundation_IAsyncOperation_1_Boolean
    {
        /// <summary>
        /// The completion handler for IAsyncOperation&lt;bool&gt; calls this before wrapping its
        /// asyncInfo argument.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // bool maps to byte at the ABI because a WinRT Boolean is one byte, unlike the
            // four-byte Win32 BOOL.
            ABI.Windows.Foundation.IAsyncOperationMethods<bool, byte>.InitRcwHelper(&put_Completed, &get_Completed, &GetResults);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IMapView<String, Windows.Foundation.Collections.IVectorView<String>>
    internal static partial class Windows_Foundation_Collections_IMapView_2_String__Windows_Foundation_Collections_IVectorView_1_String_
    {
        /// <summary>
        /// Map view with String keys and IVectorView&lt;String&gt; values; EnsureInitialized
        /// follows the same lazy pattern.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IVectorView<FFmpegInteropX.SubtitleStreamInfo>
    internal static partial class Windows_Foundation_Collections_IVectorView_1_FFmpegInteropX_SubtitleStreamInfo
    {
        /// <summary>
        /// Shares its element type with the
        /// IAsyncOperation&lt;IVectorView&lt;SubtitleStreamInfo&gt;&gt; helper above, but is
        /// initialized separately.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IVectorView<FFmpegInteropX.VideoStreamInfo>
    internal static partial class Windows_Foundation_Collections_IVectorView_1_FFmpegInteropX_VideoStreamInfo
    {
        /// <summary>
        /// Reading Initialized here runs this class's own Init, independently of every other
        /// helper.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.EventHandler<FFmpegInteropX.CodecRequiredEventArgs>
    internal static partial class Windows_Foundation_EventHandler_1_FFmpegInteropX_CodecRequiredEventArgs
    {
        /// <summary>
        /// Unlike the completion handlers below, this event handler's entry point does not
        /// initialize any other helper before marshaling.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        /// <summary>
        /// UnmanagedCallersOnly with stdcall lets native code call this through a function pointer;
        /// managed code cannot call it directly, and no exception may escape it.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_Invoke(IntPtr thisPtr, IntPtr sender, IntPtr args) // Sender is System.Object
        {
            try
            {
                // The sender is unwrapped as a plain inspectable object, the args go through the
                // CodecRequiredEventArgs ABI marshaler, and both are forwarded with thisPtr to
                // EventHandlerMethods.Abi_Invoke.
                ABI.System.EventHandlerMethods<global::FFmpegInteropX.CodecRequiredEventArgs, global::System.IntPtr>.Abi_Invoke(thisPtr, MarshalInspectable<object>.FromAbi(sender), global::ABI.FFmpegInteropX.CodecRequiredEventArgs.FromAbi(args));
                return global::WinRT.ExceptionHelpers.S_OK;
            }
            catch (Exception __exception__)
            {
                // The catch keeps the exception from crossing the unmanaged boundary, which the
                // runtime does not allow for UnmanagedCallersOnly methods; SetErrorInfo records it
                // for the native caller first.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                // Returns the failure HRESULT mapped from the exception; the success path returns
                // S_OK instead.
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
        }

        /// <summary>
        /// Evaluated once when the type initializer runs, as in the helpers above.
        /// </summary>
        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.IAsyncOperation<FFmpegInteropX.VideoFrame>
    internal static partial class Windows_Foundation_IAsyncOperation_1_FFmpegInteropX_VideoFrame
    {
        /// <summary>
        /// The VideoFrame completion handler calls this before wrapping its asyncInfo.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // VideoFrame results cross the ABI as IntPtr, so the accessors are registered with
            // IntPtr as the ABI type.
            ABI.Windows.Foundation.IAsyncOperationMethods<global::FFmpegInteropX.VideoFrame, global::System.IntPtr>.InitRcwHelper(&put_Completed, &get_Completed, &GetResults);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.IAsyncOperation<FFmpegInteropX.FrameGrabber>
    internal static partial class Windows_Foundation_IAsyncOperation_1_FFmpegInteropX_FrameGrabber
    {
        /// <summary>
        /// The FrameGrabber completion handler calls this before wrapping its asyncInfo.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // Registers the same three accessors, put_Completed, get_Completed and GetResults, for
            // the FrameGrabber result type.
            ABI.Windows.Foundation.IAsyncOperationMethods<global::FFmpegInteropX.FrameGrabber, global::System.IntPtr>.InitRcwHelper(&put_Completed, &get_Completed, &GetResults);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.IAsyncOperation<FFmpegInteropX.FFmpegMediaSource>
    internal static partial class Windows_Foundation_IAsyncOperation_1_FFmpegInteropX_FFmpegMediaSource
    {
        /// <summary>
        /// The FFmpegMediaSource completion handler calls this before wrapping its asyncInfo.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // FFmpegMediaSource results are registered with IntPtr as their ABI type, like the
            // other class results.
            ABI.Windows.Foundation.IAsyncOperationMethods<global::FFmpegInteropX.FFmpegMediaSource, global::System.IntPtr>.InitRcwHelper(&put_Completed, &get_Completed, &GetResults);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IVectorView<FFmpegInteropX.ChapterInfo>
    internal static partial class Windows_Foundation_Collections_IVectorView_1_FFmpegInteropX_ChapterInfo
    {
        /// <summary>
        /// Chapter list view; the first call initializes it and later calls only read the cached
        /// flag.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IIterable<FFmpegInteropX.AudioStreamInfo>
    internal static partial class Windows_Foundation_Collections_IIterable_1_FFmpegInteropX_AudioStreamInfo
    {
        /// <summary>
        /// IIterable projects to IEnumerable, so this registers a single accessor.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // First is the only method pointer IEnumerableMethods receives here; AudioStreamInfo
            // elements cross as IntPtr.
            ABI.System.Collections.Generic.IEnumerableMethods<FFmpegInteropX.AudioStreamInfo, IntPtr>.InitRcwHelper(&First);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IIterable<FFmpegInteropX.CharacterEncoding>
    internal static partial class Windows_Foundation_Collections_IIterable_1_FFmpegInteropX_CharacterEncoding
    {
        /// <summary>
        /// Backs enumeration of CharacterEncoding sequences; the iterator side has its own helper
        /// further down.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // Registers First for CharacterEncoding with IntPtr as the element's ABI type.
            ABI.System.Collections.Generic.IEnumerableMethods<FFmpegInteropX.CharacterEncoding, IntPtr>.InitRcwHelper(&First);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IVectorView<String>
    internal static partial class Windows_Foundation_Collections_IVectorView_1_String
    {
        /// <summary>
        /// String vector view; its values also appear as the values of the IMapView&lt;String,
        /// IVectorView&lt;String&gt;&gt; helper.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.AsyncOperationCompletedHandler<Boolean>
    internal static partial class Windows_Foundation_AsyncOperationCompletedHandler_1_Boolean
    {
        /// <summary>
        /// Native code calls Do_Abi_Invoke when an IAsyncOperation&lt;bool&gt; completes.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, AsyncStatus asyncStatus)
        {
            // Forces the IAsyncOperation<bool> helper's Init to run, registering its accessors
            // before asyncInfo is wrapped below.
            Windows_Foundation_IAsyncOperation_1_Boolean.EnsureInitialized();
            try
            {
                // asyncInfo is wrapped as IAsyncOperation<bool>; asyncStatus arrives by value as
                // the AsyncStatus enum and is passed through unchanged.
                ABI.Windows.Foundation.AsyncOperationCompletedHandlerMethods<bool, byte>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperation<bool>>.FromAbi(asyncInfo), asyncStatus);
                return global::WinRT.ExceptionHelpers.S_OK;
            }
            catch (Exception __exception__)
            {
                // Records the exception before it is converted, so the native caller can retrieve
                // error details along with the HRESULT.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IIterable<Windows.Foundation.Collections.IKeyValuePair<String, Windows.Foundation.Collections.IVectorView<String>>>
    internal static partial class Windows_Foundation_Collections_IIterable_1_Windows_Foundation_Collections_IKeyValuePair_2_String__Windows_Foundation_Collections_IVectorView_1_String__
    {
        /// <summary>
        /// Enumeration helper for the pairs of the IMapView&lt;String,
        /// IVectorView&lt;String&gt;&gt; instantiation.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // KeyValuePair<string, IReadOnlyList<string>> is the projected form of
            // IKeyValuePair<String, IVectorView<String>>, and each pair crosses as an IntPtr.
            ABI.System.Collections.Generic.IEnumerableMethods<KeyValuePair<string, IReadOnlyList<string>>, IntPtr>.InitRcwHelper(&First);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.AsyncOperationCompletedHandler<Windows.Foundation.Collections.IVectorView<FFmpegInteropX.SubtitleStreamInfo>>
    internal static partial class Windows_Foundation_AsyncOperationCompletedHandler_1_Windows_Foundation_Collections_IVectorView_1_FFmpegInteropX_SubtitleStreamInfo_
    {
        /// <summary>
        /// Completion callback for the async operation that yields a SubtitleStreamInfo list.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, AsyncStatus asyncStatus)
        {
            // Initializes the matching async-operation helper so its accessors are registered
            // before asyncInfo is wrapped.
            Windows_Foundation_IAsyncOperation_1_Windows_Foundation_Collections_IVectorView_1_FFmpegInteropX_SubtitleStreamInfo_.EnsureInitialized();
            try
            {
                // Wraps asyncInfo as IAsyncOperation<IReadOnlyList<SubtitleStreamInfo>> and
                // forwards it with thisPtr and the status.
                ABI.Windows.Foundation.AsyncOperationCompletedHandlerMethods<IReadOnlyList<global::FFmpegInteropX.SubtitleStreamInfo>, global::System.IntPtr>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperation<IReadOnlyList<global::FFmpegInteropX.SubtitleStreamInfo>>>.FromAbi(asyncInfo), asyncStatus);
                return global::WinRT.ExceptionHelpers.S_OK;
            }
            catch (Exception __exception__)
            {
                // Same exception-to-HRESULT mapping as the other entry points: record the error
                // info, then return the mapped code.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IIterable<FFmpegInteropX.SubtitleStreamInfo>
    internal static partial class Windows_Foundation_Collections_IIterable_1_FFmpegInteropX_SubtitleStreamInfo
    {
        /// <summary>
        /// Enumerable side of the SubtitleStreamInfo collection; the iterator helper is separate.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // Registers First for SubtitleStreamInfo elements.
            ABI.System.Collections.Generic.IEnumerableMethods<FFmpegInteropX.SubtitleStreamInfo, IntPtr>.InitRcwHelper(&First);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.AsyncOperationCompletedHandler<FFmpegInteropX.SubtitleParser>
    internal static partial class Windows_Foundation_AsyncOperationCompletedHandler_1_FFmpegInteropX_SubtitleParser
    {
        /// <summary>
        /// Completion callback for IAsyncOperation&lt;SubtitleParser&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, AsyncStatus asyncStatus)
        {
            // Ensures the SubtitleParser async-operation helper has registered its accessors
            // before the wrap below.
            Windows_Foundation_IAsyncOperation_1_FFmpegInteropX_SubtitleParser.EnsureInitialized();
            try
            {
                // Forwards thisPtr, the wrapped operation and the status to
                // AsyncOperationCompletedHandlerMethods.
                ABI.Windows.Foundation.AsyncOperationCompletedHandlerMethods<FFmpegInteropX.SubtitleParser, global::System.IntPtr>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperation<FFmpegInteropX.SubtitleParser>>.FromAbi(asyncInfo), asyncStatus);
                return global::WinRT.ExceptionHelpers.S_OK;
            }
            catch (Exception __exception__)
            {
                // Keeps the exception on the managed side and reports it through error info plus
                // the returned HRESULT.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.AsyncOperationCompletedHandler<FFmpegInteropX.VideoFrame>
    internal static partial class Windows_Foundation_AsyncOperationCompletedHandler_1_FFmpegInteropX_VideoFrame
    {
        /// <summary>
        /// Completion callback for IAsyncOperation&lt;VideoFrame&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, AsyncStatus asyncStatus)
        {
            // Initializes the VideoFrame async-operation helper first, mirroring the other
            // completion handlers.
            Windows_Foundation_IAsyncOperation_1_FFmpegInteropX_VideoFrame.EnsureInitialized();
            try
            {
                // Wraps asyncInfo as IAsyncOperation<VideoFrame> and forwards the call.
                ABI.Windows.Foundation.AsyncOperationCompletedHandlerMethods<FFmpegInteropX.VideoFrame, global::System.IntPtr>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperation<FFmpegInteropX.VideoFrame>>.FromAbi(asyncInfo), asyncStatus);
                return global::WinRT.ExceptionHelpers.S_OK;
            }
            catch (Exception __exception__)
            {
                // Converts any exception raised while forwarding into error info and an HRESULT.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.AsyncOperationCompletedHandler<FFmpegInteropX.FFmpegMediaSource>
    internal static partial class Windows_Foundation_AsyncOperationCompletedHandler_1_FFmpegInteropX_FFmpegMediaSource
    {
        /// <summary>
        /// Completion callback for IAsyncOperation&lt;FFmpegMediaSource&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, AsyncStatus asyncStatus)
        {
            // Initializes the FFmpegMediaSource async-operation helper before its interface is
            // wrapped.
            Windows_Foundation_IAsyncOperation_1_FFmpegInteropX_FFmpegMediaSource.EnsureInitialized();
            try
            {
                // Forwards the wrapped operation and the status unchanged.
                ABI.Windows.Foundation.AsyncOperationCompletedHandlerMethods<FFmpegInteropX.FFmpegMediaSource, global::System.IntPtr>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperation<FFmpegInteropX.FFmpegMediaSource>>.FromAbi(asyncInfo), asyncStatus);
                return global::WinRT.ExceptionHelpers.S_OK;
            }
            catch (Exception __exception__)
            {
                // Reports the exception to the native caller rather than letting it unwind into
                // native code.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IIterable<FFmpegInteropX.VideoStreamInfo>
    internal static partial class Windows_Foundation_Collections_IIterable_1_FFmpegInteropX_VideoStreamInfo
    {
        /// <summary>
        /// Enumerable side of the VideoStreamInfo collection.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // Registers First for VideoStreamInfo elements with IntPtr as their ABI type.
            ABI.System.Collections.Generic.IEnumerableMethods<FFmpegInteropX.VideoStreamInfo, IntPtr>.InitRcwHelper(&First);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.AsyncOperationCompletedHandler<FFmpegInteropX.FrameGrabber>
    internal static partial class Windows_Foundation_AsyncOperationCompletedHandler_1_FFmpegInteropX_FrameGrabber
    {
        /// <summary>
        /// Completion callback for IAsyncOperation&lt;FrameGrabber&gt;.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        private static unsafe int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, AsyncStatus asyncStatus)
        {
            // Initializes the FrameGrabber async-operation helper before asyncInfo is wrapped.
            Windows_Foundation_IAsyncOperation_1_FFmpegInteropX_FrameGrabber.EnsureInitialized();
            try
            {
                // Forwards thisPtr, the wrapped FrameGrabber operation and the status.
                ABI.Windows.Foundation.AsyncOperationCompletedHandlerMethods<FFmpegInteropX.FrameGrabber, global::System.IntPtr>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperation<FFmpegInteropX.FrameGrabber>>.FromAbi(asyncInfo), asyncStatus);
                return global::WinRT.ExceptionHelpers.S_OK;
            }
            catch (Exception __exception__)
            {
                // Records the exception, then returns the HRESULT mapped from it.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IIterable<FFmpegInteropX.ChapterInfo>
    internal static partial class Windows_Foundation_Collections_IIterable_1_FFmpegInteropX_ChapterInfo
    {
        /// <summary>
        /// Enumerable side of the ChapterInfo collection.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // Registers First for ChapterInfo elements.
            ABI.System.Collections.Generic.IEnumerableMethods<FFmpegInteropX.ChapterInfo, IntPtr>.InitRcwHelper(&First);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IIterator<FFmpegInteropX.CharacterEncoding>
    internal static partial class Windows_Foundation_Collections_IIterator_1_FFmpegInteropX_CharacterEncoding
    {
        /// <summary>
        /// IIterator projects to IEnumerator; this helper registers the iterator accessors for
        /// CharacterEncoding.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // get_Current and GetMany are the two addresses passed to IEnumeratorMethods for this
            // element type.
            ABI.System.Collections.Generic.IEnumeratorMethods<FFmpegInteropX.CharacterEncoding, IntPtr>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IIterator<FFmpegInteropX.AudioStreamInfo>
    internal static partial class Windows_Foundation_Collections_IIterator_1_FFmpegInteropX_AudioStreamInfo
    {
        /// <summary>
        /// Iterator helper for AudioStreamInfo, paired with the IIterable helper above.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // Registers get_Current and GetMany for AudioStreamInfo elements.
            ABI.System.Collections.Generic.IEnumeratorMethods<FFmpegInteropX.AudioStreamInfo, IntPtr>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IIterator<Windows.Foundation.Collections.IKeyValuePair<String, Windows.Foundation.Collections.IVectorView<String>>>
    internal static partial class Windows_Foundation_Collections_IIterator_1_Windows_Foundation_Collections_IKeyValuePair_2_String__Windows_Foundation_Collections_IVectorView_1_String__
    {
        /// <summary>
        /// Iterator over the map's key/value pairs, paired with the IIterable pair helper above.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // Uses the same projected pair type as the enumerable helper, so both sides agree on
            // element marshaling.
            ABI.System.Collections.Generic.IEnumeratorMethods<KeyValuePair<string, IReadOnlyList<string>>, IntPtr>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IIterable<String>
    internal static partial class Windows_Foundation_Collections_IIterable_1_String
    {
        /// <summary>
        /// Enumerable side of String sequences.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // String elements cross as IntPtr, which carries the HSTRING handle.
            ABI.System.Collections.Generic.IEnumerableMethods<string, IntPtr>.InitRcwHelper(&First);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IIterator<FFmpegInteropX.SubtitleStreamInfo>
    internal static partial class Windows_Foundation_Collections_IIterator_1_FFmpegInteropX_SubtitleStreamInfo
    {
        /// <summary>
        /// Iterator helper for SubtitleStreamInfo.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // Registers get_Current and GetMany for SubtitleStreamInfo elements.
            ABI.System.Collections.Generic.IEnumeratorMethods<FFmpegInteropX.SubtitleStreamInfo, IntPtr>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IIterator<FFmpegInteropX.VideoStreamInfo>
    internal static partial class Windows_Foundation_Collections_IIterator_1_FFmpegInteropX_VideoStreamInfo
    {
        /// <summary>
        /// Iterator helper for VideoStreamInfo.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // Registers get_Current and GetMany for VideoStreamInfo elements.
            ABI.System.Collections.Generic.IEnumeratorMethods<FFmpegInteropX.VideoStreamInfo, IntPtr>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IIterator<FFmpegInteropX.ChapterInfo>
    internal static partial class Windows_Foundation_Collections_IIterator_1_FFmpegInteropX_ChapterInfo
    {
        /// <summary>
        /// Iterator helper for ChapterInfo.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // Registers get_Current and GetMany for ChapterInfo elements.
            ABI.System.Collections.Generic.IEnumeratorMethods<FFmpegInteropX.ChapterInfo, IntPtr>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
    // Class Windows.Foundation.Collections.IIterator<String>
    internal static partial class Windows_Foundation_Collections_IIterator_1_String
    {
        /// <summary>
        /// Iterator helper for String, paired with the String IIterable helper above.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;
        private static unsafe bool Init()
        {
            // Registers get_Current and GetMany for string elements, which are marshaled as
            // IntPtr.
            ABI.System.Collections.Generic.IEnumeratorMethods<string, IntPtr>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }

        /// <summary>
        /// Evaluated once in the type initializer; each later EnsureInitialized call only returns
        /// the cached true.
        /// </summary>
        private static bool Initialized { get; } = Init();
    }
}
