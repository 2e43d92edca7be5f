using System.Runtime.InteropServices;
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;


namespace apm
{
    /// <summary>
    /// <para>Basic APM functionality which is also provided by sdme. You
    /// will find the corresponding methods in this class.</para>
    /// </summary>
    public class APM
    {
        /// <summary>
        /// Both flags start true and are cleared for good the first time a call into that library
        /// fails to load. After that, every wrapper goes straight to the other library. No code
        /// shown sets them back to true.
        /// </summary>
        public static bool has32BitLibrary = true;
        public static bool has64BitLibrary = true;

        // Needs to be manually updated to latest revision when the stub API changes.
        private const Int32 APM_VERSION_MIN_COMPATIBLE_REVISION = 8118;


        /// <summary>
        /// Each native entry point is declared twice, once against each of these file names. The
        /// wrappers try the 32-bit name first and fall back to the 64-bit name. So in any process
        /// only the image that matches its bitness ever binds, and the other one raises
        /// BadImageFormatException or DllNotFoundException.
        /// </summary>
        public const string APM_LIBRARY32              = "softwaretelemetry32.dll";
        public const string APM_LIBRARY64              = "softwaretelemetry64.dll";


        /// <summary>
        /// Event Level Log.
        /// </summary>
        public const byte EVENT_LEVEL_LOG              = 0;
        /// <summary>
        /// Event Level Normal.
        /// </summary>
        public const byte EVENT_LEVEL_NORMAL           = 50;
        /// <summary>
        /// Event Level Detail.
        /// </summary>
        public const byte EVENT_LEVEL_DETAIL           = 60;
        /// <summary>
        /// Event Level Debug.
        /// </summary>
        public const byte EVENT_LEVEL_DEBUG            = 70;

        /// <summary>
        /// Event Flag None.
        /// </summary>
        public const byte FLAG_NONE                    = 0x00;
        /// <summary>
        /// Event Flag Enter.
        /// </summary>
        public const byte FLAG_ENTER                   = 0x01;
        /// <summary>
        /// Event Flag Leave.
        /// </summary>
        public const byte FLAG_LEAVE                   = 0x02;
        /// <summary>
        /// Event Flag Wait.
        /// </summary>
        public const byte FLAG_WAIT                    = 0x04;
        /// <summary>
        /// Event Flag Warning.
        /// </summary>
        public const byte FLAG_WARNING                 = 0x08;
        /// <summary>
        /// Event Flag Error.
        /// </summary>
        public const byte FLAG_ERROR                   = 0x10;
        /// <summary>
        /// Event Flag Process Info.
        /// </summary>
        public const byte FLAG_PROCESS_INFO            = 0x20;

        /// <summary>
        /// The context size used in the current implementation. If the size changes this constant
        /// should be adapted as well.
        /// </summary>
        public const uint CONTEXT_SIZE                 = 16;

        /// <summary>
        /// Module name for the module of this name.
        /// </summary>
        public const string MODULE_NAME_OS             = "Operating System";
        /// <summary>
        /// Event code for file create.
        /// </summary>
        public const ulong EVENT_OS_CREATE          = 0;
        /// <summary>
        /// Event code for file open.
        /// </summary>
        public const ulong EVENT_OS_OPEN            = 1;
        /// <summary>
        /// Event code for file delete.
        /// </summary>
        public const ulong EVENT_OS_DELETE          = 2;
        /// <summary>
        /// Event code for file read.
        /// </summary>
        public const ulong EVENT_OS_READ            = 3;
        /// <summary>
        /// Event code for file write.
        /// </summary>
        public const ulong EVENT_OS_WRITE           = 4;
        /// <summary>
        /// Event code for file close.
        /// </summary>
        public const ulong EVENT_OS_CLOSE           = 5;
        /// <summary>
        /// Event code for file flush.
        /// </summary>
        public const ulong EVENT_OS_FLUSH           = 6;
        /// <summary>
        /// Event code for file rename.
        /// </summary>
        public const ulong EVENT_OS_RENAME          = 7;
        /// <summary>
        /// Event code for file copy.
        /// </summary>
        public const ulong EVENT_OS_COPY            = 8;
        /// <summary>
        /// Event code for file move.
        /// </summary>
        public const ulong EVENT_OS_MOVE            = 9;
        /// <summary>
        /// Event code for file execute.
        /// </summary>
        public const ulong EVENT_OS_EXECUTE         = 0x0100;
        /// <summary>
        /// Event code for file lock.
        /// </summary>
        public const ulong EVENT_OS_LOCK            = 10;
        /// <summary>
        /// Event code for file unlock.
        /// </summary>
        public const ulong EVENT_OS_UNLOCK          = 11;
        /// <summary>
        /// Event code for file wait.
        /// </summary>
        public const ulong EVENT_OS_WAIT            = 0x0200;
        /// <summary>
        /// Event code for file sleep.
        /// </summary>
        public const ulong EVENT_OS_SLEEP           = 0x0201;
        /// <summary>
        /// Event code for file critical section wait.
        /// </summary>
        public const ulong EVENT_OS_CRITICALSECTION_WAIT = 0x0300;
        /// <summary>
        /// Event code for file critical section enter.
        /// </summary>
        public const ulong EVENT_OS_CRITICALSECTION_ENTER = 0x0301;
        /// <summary>
        /// Event code for file critical section leave.
        /// </summary>
        public const ulong EVENT_OS_CRITICALSECTION_LEAVE = 0x0302;

        /// <summary>
        /// Module name for the module of this name.
        /// </summary>
        public const string MODULE_NAME_XMLHTTP     = "XMLHttpRequest";
        /// <summary>
        /// Event code for sent.
        /// </summary>
        public const ulong EVENT_XMLHTTP_SEND       = 0;
        /// <summary>
        /// Event code for loading.
        /// </summary>
        public const ulong EVENT_XMLHTTP_LOADING    = 1;
        /// <summary>
        /// Event code for loaded.
        /// </summary>
        public const ulong EVENT_XMLHTTP_LOADED     = 2;
        /// <summary>
        /// Event code for interactive.
        /// </summary>
        public const ulong EVENT_XMLHTTP_INTERACTIVE = 3;
        /// <summary>
        /// Event code for complete.
        /// </summary>
        public const ulong EVENT_XMLHTTP_COMPLETE   = 4;
        /// <summary>
        /// Event code for processing (HTTPModule).
        /// </summary>
        public const ulong EVENT_XMLHTTP_PROCESSING = 10;
        /// <summary>
        /// Event code for processed (HTTPModule).
        /// </summary>
        public const ulong EVENT_XMLHTTP_PROCESSED  = 11;


        /// <summary>
        /// Logger version of the event violaton error.
        /// </summary>
        public const ulong EVENT_ERROR              = 0x10001000;
        /// <summary>
        /// Logger version of the event violation warning.
        /// </summary>
        public const ulong EVENT_WARNING            = 0x10001001;
        /// <summary>
        /// Logger version of the event violation info.
        /// </summary>
        public const ulong EVENT_INFO               = 0x10001002;
        /// <summary>
        /// Logger version of the event violation trace.
        /// </summary>
        public const ulong EVENT_TRACE              = 0x10001003;


        /// <summary>
        /// Every native function comes as a pair that differ only in library name. A wrapper picks
        /// between them at run time by catching load exceptions, which is why the wrappers and the
        /// flags must be kept in step when a new entry point is added.
        /// </summary>
        [DllImport(APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMGetContext")]
        private static extern unsafe bool GetContext32Stub(
			byte* requestinfo);

        [DllImport(APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMGetContext")]
        private static extern unsafe bool GetContext64Stub(
			byte* requestinfo);

        /// <summary>
        /// ReleaseContext, HasActiveContext and the other wrappers follow one pattern: call the
        /// 32-bit import, and on a load failure clear its flag and drop through to the 64-bit
        /// import.
        /// </summary>
        [DllImport(APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMReleaseContext")]
        private static extern void ReleaseContext32();

        [DllImport(APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMReleaseContext")]
        private static extern void ReleaseContext64();

		/// <summary>
		/// These pairs take raw byte pointers, so callers must pin a buffer of the size the native
		/// side expects while the call runs.
		/// </summary>
		[DllImport(APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMGetSyncMark")]
        private static extern unsafe bool GetSyncMark32Stub(
			byte* syncMark);

        [DllImport(APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMGetSyncMark")]
		private static extern unsafe bool GetSyncMark64Stub(			
			byte* syncMark);

        [DllImport(APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMSetSyncMark")]
        private static extern unsafe void SetSyncMark32Stub(
			byte* syncMark);

        [DllImport(APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMSetSyncMark")]
		private static extern unsafe void SetSyncMark64Stub(
			byte* syncMark);

        /// <summary>
        /// level is passed as a single byte. The EVENT_LEVEL_* constants above (0, 50, 60, 70) all
        /// fit that range.
        /// </summary>
        [DllImport(APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMHasActiveContext")]
        private static extern bool HasActiveContext32(
            byte level);

        [DllImport(APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMHasActiveContext")]
        private static extern bool HasActiveContext64(
            byte level);

        [DllImport(APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMIsConnected")]
        private static extern bool IsConnected32();

        [DllImport(APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMIsConnected")]
        private static extern bool IsConnected64();

        /// <summary>
        /// size tells the native side how many bytes it may write into message.
        /// </summary>
        [DllImport(APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMIsCompatible")]
        private static extern unsafe bool IsCompatible32Stub(
            uint size,
            byte* message);

        [DllImport(APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMIsCompatible")]
        private static extern unsafe bool IsCompatible64Stub(
            uint size,
            byte* message);

        /// <summary>
        /// transaction is only written by the native side. The managed wrapper sets it to 0 itself
        /// when neither library can be called.
        /// </summary>
        [DllImport(APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMDetachThread")]
        private static extern bool DetachThread32Stub(
            out ulong transaction);

        [DllImport(APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMDetachThread")]
        private static extern bool DetachThread64Stub(
            out ulong transaction);

        [DllImport(APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMAttachThread")]
        private static extern void AttachThread32Stub(
            ulong transaction);

        [DllImport(APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMAttachThread")]
        private static extern void AttachThread64Stub(
            ulong transaction);

        /// <summary>
        /// <para>Releases the context (see Monitoring of Thread Execution) of the current
        /// thread. Worth noting that this method is static as it affects the context of the current
        /// thread only. This method is equivalent to
        /// APMCSApplication application = APMCSApplication::GetCurrent();
        /// application.ReleaseContext();</para>
        /// </summary>
        /// <param></param>
        /// <return></return>
        internal static void ReleaseContext()
        {
            // The return after a successful 32-bit call keeps the 64-bit import from also being
            // tried. Without it, the 64-bit library would be probed on every call even in a 32-bit
            // process.
            if (has32BitLibrary)
            {
                try
                {
                    // If this throws a load exception, the flag is cleared and execution falls
                    // through to the 64-bit attempt below.
                    ReleaseContext32();
                    return;
                }
                catch (System.DllNotFoundException) { has32BitLibrary = false; }
                catch (System.BadImageFormatException) { has32BitLibrary = false; }
            }
            // This is reached only when the 32-bit call did not complete: its flag was already
            // false, or it failed to load just now.
            if (has64BitLibrary)
            {
                try
                {
                    ReleaseContext64();
                }
                catch (System.DllNotFoundException) { has64BitLibrary = false; }
                catch (System.BadImageFormatException) { has64BitLibrary = false; }
            }
        }


        /// <summary>
        /// <para>Synchronizes the current application context with the received
        /// request information (context) of a thread context of another application session. Use
        /// this method in incoming requests, such as web server applications (HTTP), session
        /// connection (SNMP) or asynchronous message event handlers (e.g. MQSeries event
        /// handlers).</para>
        /// </summary>
        /// <param name="context">context context of another thread (valid context, that is, it
        /// has been received from the current application already).</param>
        /// <return></return>
        [Obsolete("SyncContext is deprecated, please remove the call (no replacement needed).")]
        internal static void SyncContext(byte[] context)
        {}


        /// <summary>
        /// <para>Copies the context of the current thread into requestinfo, a new array of
        /// CONTEXT_SIZE bytes that stays zero when there is no context or no library.</para>
        /// </summary>
        /// <param name="requestinfo">the context of the current thread.</param>
        /// <return>true if the current thread has a context.</return>
        internal static bool GetContext(out byte[] requestinfo)
        {
            requestinfo = new byte[CONTEXT_SIZE];
            unsafe
            {
                fixed (byte* buffer = requestinfo)
                {
                    if (has32BitLibrary)
                    {
                        try
                        {
                            return GetContext32Stub(buffer);
                        }
                        catch (System.DllNotFoundException) { has32BitLibrary = false; }
                        catch (System.BadImageFormatException) { has32BitLibrary = false; }
                    }
                    if (has64BitLibrary)
                    {
                        try
                        {
                            return GetContext64Stub(buffer);
                        }
                        catch (System.DllNotFoundException) { has64BitLibrary = false; }
                        catch (System.BadImageFormatException) { has64BitLibrary = false; }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// <para>Copies the sync mark of the current thread into syncMark, a new array of
        /// CONTEXT_SIZE bytes that stays zero when there is no context or no library.</para>
        /// </summary>
        /// <param name="syncMark">the sync mark of the current thread.</param>
        /// <return>true if the current thread has an open context.</return>
        internal static bool GetSyncMark(out byte[] syncMark)
        {
            syncMark = new byte[CONTEXT_SIZE];
            unsafe
            {
                fixed (byte* buffer = syncMark)
                {
                    if (has32BitLibrary)
                    {
                        try
                        {
                            return GetSyncMark32Stub(buffer);
                        }
                        catch (System.DllNotFoundException) { has32BitLibrary = false; }
                        catch (System.BadImageFormatException) { has32BitLibrary = false; }
                    }
                    if (has64BitLibrary)
                    {
                        try
                        {
                            return GetSyncMark64Stub(buffer);
                        }
                        catch (System.DllNotFoundException) { has64BitLibrary = false; }
                        catch (System.BadImageFormatException) { has64BitLibrary = false; }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// <para>Sets the sync mark received from another tier on the current thread.</para>
        /// </summary>
        /// <param name="syncMark">a sync mark, e.g. obtained from GetSyncMark.</param>
        /// <return></return>
        internal static void SetSyncMark(byte[] syncMark)
        {
            unsafe
            {
                fixed (byte* buffer = syncMark)
                {
                    if (has32BitLibrary)
                    {
                        try
                        {
                            SetSyncMark32Stub(buffer);
                            return;
                        }
                        catch (System.DllNotFoundException) { has32BitLibrary = false; }
                        catch (System.BadImageFormatException) { has32BitLibrary = false; }
                    }
                    if (has64BitLibrary)
                    {
                        try
                        {
                            SetSyncMark64Stub(buffer);
                        }
                        catch (System.DllNotFoundException) { has64BitLibrary = false; }
                        catch (System.BadImageFormatException) { has64BitLibrary = false; }
                    }
                }
            }
        }


        /// <summary>
        /// <para>Specifies whether the current thread has an opened context or not.</para>
        /// </summary>
        /// <param name="level">the minimum level of an active event. Events with this
        /// or higher levels are considered in the determination if the user disconnect is
        /// delayed because an open context is active.</param>
        /// <return>true if there is an active context, otherwise false.</return>
        internal static bool HasActiveContext(byte level)
        {
            // A load failure on either library is swallowed. When neither library loads, the
            // method reports no active context instead of throwing.
            if (has32BitLibrary)
            {
                try
                {
                    return HasActiveContext32(level);
                }
                catch (System.DllNotFoundException) { has32BitLibrary = false; }
                catch (System.BadImageFormatException) { has32BitLibrary = false; }
            }
            if (has64BitLibrary)
            {
                try
                {
                    return HasActiveContext64(level);
                }
                catch (System.DllNotFoundException) { has64BitLibrary = false; }
                catch (System.BadImageFormatException) { has64BitLibrary = false; }
            }
            // Both libraries are unavailable here, so the result is false.
            return false;
        }
        

        /// <summary>
        /// <para>Determine whether the application is correctly connected to an active
        /// agent.</para>
        /// </summary>
        /// <param></param>
        /// <return>true if and only if the agent is active und the port settings are
        /// matching.</return>
        public static bool IsConnected()
        {
            // An EntryPointNotFoundException means the library loaded but does not export
            // APMIsConnected. In that case an active context at the lowest level (EVENT_LEVEL_LOG)
            // decides the answer, and the library flag stays set.
            if (has32BitLibrary)
            {
                try
                {
                    return IsConnected32();
                }
                catch (System.EntryPointNotFoundException) { return HasActiveContext(EVENT_LEVEL_LOG); }
                catch (System.DllNotFoundException) { has32BitLibrary = false; }
                catch (System.BadImageFormatException) { has32BitLibrary = false; }
            }
            // This is reached only if the 32-bit library is flagged unavailable or failed to load
            // on this call.
            if (has64BitLibrary)
            {
                try
                {
                    return IsConnected64();
                }
                catch (System.EntryPointNotFoundException) { return HasActiveContext(EVENT_LEVEL_LOG); }
                catch (System.DllNotFoundException) { has64BitLibrary = false; }
                catch (System.BadImageFormatException) { has64BitLibrary = false; }
            }
            // When neither library loads, the application counts as not connected.
            return false;
        }


        /// <summary>
        ///  <para>Check if the linked APM library can handle the stub API version that the application was linked against.</para>
        /// </summary>
        /// <param name="message"> The version of the
        /// linked APM library will always be returned, in addition when the stub API
        /// version is not compatible to what the linked APM library can handle, a more
        /// informative message (including a suggestion to update to a newer library) will
        /// be returned instead.</param>
        /// <return>true if and only if the stub API version that the current application was linked against is compatible with the linked in APM library.</return>
        public static bool IsCompatible(ref string message)
        {
            // bIsCompatible is only changed from false by a native call or by the fallback probe
            // below.
            bool bIsCompatible = false;
            // alreadyTested records whether either library exported APMIsCompatible. It picks
            // between the version parsing path and the IsConnected probe fallback.
            bool alreadyTested = false;
            // The 200-byte buffer is zero-filled at creation. The native side reads and writes it
            // in place, and the length scan below relies on a zero byte to end the text.
            byte[] textBuffer = new byte[200];
            // This must match textBuffer's length, because it is the only bound the native side
            // gets for writing.
            uint textBufferSize = 200;

            // Add our own version info to the buffer to have it included by anyone who looks it up after us
            string APM_VERSION_STR = typeof(APM).Assembly.GetName().Version.ToString();
            byte[] versionBytes = Encoding.UTF8.GetBytes(APM_VERSION_STR);
            System.Array.Copy(versionBytes, textBuffer, versionBytes.Length);

            // The buffer is pinned so the garbage collector cannot move it while native code holds
            // the pointer.
            unsafe
            {
                fixed (byte* stubMessageBuffer = textBuffer)
                {
                    // An EntryPointNotFoundException here leaves the 32-bit flag set. The library
                    // exists but is too old for this entry point, and the other wrappers may still
                    // use it.
                    if (has32BitLibrary)
                    {
                        try
                        {
                            // The native side may overwrite the buffer with its own version text
                            // or a diagnostic.
                            bIsCompatible = IsCompatible32Stub(textBufferSize, stubMessageBuffer);
                            alreadyTested = true;
                        }
                        catch (System.EntryPointNotFoundException) { }
                        catch (System.DllNotFoundException) { has32BitLibrary = false; }
                        catch (System.BadImageFormatException) { has32BitLibrary = false; }
                    }

                    // The 64-bit attempt runs only if the 32-bit call did not return, so a 32-bit
                    // result is never overwritten.
                    if (!alreadyTested && has64BitLibrary)
                    {
                        try
                        {
                            bIsCompatible = IsCompatible64Stub(textBufferSize, stubMessageBuffer);
                            alreadyTested = true;
                        }
                        catch (System.EntryPointNotFoundException) { }
                        catch (System.DllNotFoundException) { has64BitLibrary = false; }
                        catch (System.BadImageFormatException) { has64BitLibrary = false; }
                    }

                    // This path runs only when a library actually answered APMIsCompatible.
                    if (alreadyTested)
                    {
                        int j = 0;
                        int i = 0;
                        int[] version = new int[4];
                        
                        // The loop finds the first zero byte, capped at textBufferSize, so j is
                        // the length of the returned text. If the native side fills all 200 bytes
                        // with no zero byte, j is 200.
                        for (; j < textBufferSize && textBuffer[j] != 0; j++);
                        string receivedMessage = Encoding.UTF8.GetString(textBuffer, 0, j);
                        // The raw native text is handed back to the caller unless the revision
                        // check below replaces it.
                        message = receivedMessage;
                        
                        // The pattern is anchored at the end, so only a four-part version at the
                        // very end of the message is matched. For example, "...lib 10.2.15.8200"
                        // yields 10, 2, 15 and 8200.
                        Match m = Regex.Match(receivedMessage, @"(\d{1,2})\.(\d{1,2})\.(\d{1,3})\.(\d{1,6})$");
                        // A successful match always has five groups: the whole match plus four
                        // captures. On a failed match Groups.Count is 1, so version stays all
                        // zeros.
                        if (m.Groups.Count == 5)
                        {
                            // The first MoveNext skips group 0, the whole match. The loop then
                            // fills version[0..3] from the four captures in order.
                            IEnumerator en = m.Groups.GetEnumerator();
                            en.MoveNext();
                            while (en.MoveNext())
                            {
                                version[i] = Convert.ToInt32(en.Current.ToString());
                                ++i;
                            }
                        }
                        // If no version was parsed, version[3] is 0, which is below 8118, so a
                        // message with no trailing version is always reported as incompatible. A
                        // revision of 8118 or higher keeps whatever the native call returned.
                        if (version[3] < APM_VERSION_MIN_COMPATIBLE_REVISION)
                        {
                            bIsCompatible = false;
                            // The native message is replaced here. The revision that was actually
                            // found is appended, for example " 10.2.15.8000".
                            message = "The application has been linked with a more recent version. ";
                            message += " " + version[0].ToString() + "." + version[1].ToString() + "." + version[2].ToString() + "." + version[3].ToString();
                        }
                    }
                    else //Fallback when the APM lib doesn't have the new API
                    {
                        // This is the fallback when neither library exports APMIsCompatible.
                        // Compatibility is assumed and then withdrawn only if APMIsConnected
                        // cannot be reached in either library.
                        bIsCompatible = true;
                        //Duck-punch and check if the library is connectable...Not really elegant, but useful to
                        //provide a somewhat accurate diagnostic message to the operator.
                        try { IsConnected32(); }
                        catch (System.EntryPointNotFoundException) { bIsCompatible = false; }
                        catch (System.DllNotFoundException)
                        {
                            // This runs only when the 32-bit image is absent. The 64-bit import is
                            // then tried, and any load or entry-point failure marks the result
                            // incompatible.
                            try { IsConnected64(); }
                            catch (System.EntryPointNotFoundException) { bIsCompatible = false; }
                            catch (System.BadImageFormatException) { bIsCompatible = false; }
                            catch (System.DllNotFoundException) { bIsCompatible = false; }
                        }
                        catch (System.BadImageFormatException)
                        {
                            // This is the same probe for a 32-bit image that exists but has the
                            // wrong bitness for this process.
                            try { IsConnected64(); }
                            catch (System.EntryPointNotFoundException) { bIsCompatible = false; }
                            catch (System.BadImageFormatException) { bIsCompatible = false; }
                            catch (System.DllNotFoundException) { bIsCompatible = false; }
                        }
                        // In the fallback path the message is always one of the two fixed texts
                        // below, and any native text is discarded.
                        if (bIsCompatible)
                        {
                            message = "The application has been linked with a compatible version.";
                        }
                        else
                        {
                            message = "The library could not be loaded or is too old.";
                        }
                    }
                }
            }
            // The return is true only if a library answered and the revision check passed, or if
            // the fallback probe reached APMIsConnected.
            return bIsCompatible;
        }

        /// <summary>
        /// Detaches the current thread of execution from a transaction.
        /// </summary>
        /// <returns><c>true</c>, if the detachment was successful, <c>false</c> otherwise.</returns>
        /// <param name="transaction">Parameter that is set to the transaction ID if the thread was attached to an open transaction.</param>
        public static bool DetachThread(out ulong transaction)
        {
            // An EntryPointNotFoundException leaves the flag set and moves on to the 64-bit
            // import. A load failure also clears the flag.
            if (has32BitLibrary)
            {
                try
                {
                    return DetachThread32Stub(out transaction);
                }
                catch (System.EntryPointNotFoundException) { }
                catch (System.DllNotFoundException) { has32BitLibrary = false; }
                catch (System.BadImageFormatException) { has32BitLibrary = false; }
            }
            // The 32-bit call did not return, so the 64-bit import is tried.
            if (has64BitLibrary)
            {
                try
                {
                    return DetachThread64Stub(out transaction);
                }
                catch (System.EntryPointNotFoundException) { }
                catch (System.DllNotFoundException) { has64BitLibrary = false; }
                catch (System.BadImageFormatException) { has64BitLibrary = false; }
            }
            // An out parameter must be assigned before returning. A value of 0 with false means no
            // library could perform the detach.
            transaction = 0;
            return false;
        }

        /// <summary>
        /// Attaches the current thread of execution to a transaction.
        /// </summary>
        /// <param name="transaction">Transaction to attach to.</param>
        public static void AttachThread(ulong transaction)
        {
            // transaction is normally the value produced by DetachThread.
            if (has32BitLibrary)
            {
                try
                {
                    AttachThread32Stub(transaction);
                }
                catch (System.EntryPointNotFoundException) { }
                catch (System.DllNotFoundException) { has32BitLibrary = false; }
                catch (System.BadImageFormatException) { has32BitLibrary = false; }
            }
            if (has64BitLibrary)
            {
                try
                {
                    AttachThread64Stub(transaction);
                }
                catch (System.EntryPointNotFoundException) { }
                catch (System.DllNotFoundException) { has64BitLibrary = false; }
                catch (System.BadImageFormatException) { has64BitLibrary = false; }
            }
        }
    }
}
