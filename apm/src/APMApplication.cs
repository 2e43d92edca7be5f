using System.Runtime.InteropServices;
using System;
using System.IO;


namespace apm
{
    /// <summary>
    /// <para>Basic APM application functionality which is also provided by native sdme dlls.
    /// You will find the corresponding methods in this class. A typical switch of the contexts
    /// on exceptions to a new intermediate application which then could detect the error and forward
    /// the context back to the main application, looks as follows:</para>
    /// <para>In the main application:</para>
    /// <para>- APMApplication::RegisterApplication</para>
    /// <para>In the child applications:</para>
    /// <para>- APMApplication::GetCurrent</para>
    /// <para>- APMApplication::RegisterApplication</para>
    /// <para>- APMApplication::AttachContext</para>
    /// </summary>
    public class APMApplication
    {
        /// <summary>
        /// The handle is 0 until registration succeeds. RegisterApplication treats any nonzero
        /// value as already registered.
        /// </summary>
        private uint applicationHandle;

        /// <summary>
        /// The callback delegate is marshalled as a native function pointer. The delegate object
        /// must stay reachable for as long as the native side may call it, which is why the
        /// instance keeps it in a field.
        /// </summary>
        [DllImport(APM.APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMCSRegisterApplication")]
        private static extern uint RegisterApplication32(
            string applName,
            string applId,
            string applTier,
            string applTierId,
            EnumAppFilterValues enumAppFilterValuesCallback);

        [DllImport(APM.APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMCSRegisterApplication")]
        private static extern uint RegisterApplication64(
            string applName,
            string applId,
            string applTier,
            string applTierId,
            EnumAppFilterValues enumAppFilterValuesCallback);

        /// <summary>
        /// This returns the handle of the application tied to the calling thread.
        /// </summary>
        [DllImport(APM.APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMGetCurrentApplication")]
        private static extern uint GetCurrentApplication32();

        [DllImport(APM.APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMGetCurrentApplication")]
        private static extern uint GetCurrentApplication64();

        [DllImport(APM.APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMUnregisterApplication")]
        private static extern void UnregisterApplication32(
            uint applicationHandle);

        [DllImport(APM.APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMUnregisterApplication")]
        private static extern void UnregisterApplication64(
            uint applicationHandle);

        /// <summary>
        /// All string parameters in these imports are marshalled as UTF-16 because CharSet is
        /// Unicode.
        /// </summary>
        [DllImport(APM.APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMCSRegisterFilterValue")]
        private static extern void RegisterFilterValue32(
            uint applicationHandle,
            string filterValue,
            string filterDescription);

        [DllImport(APM.APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMCSRegisterFilterValue")]
        private static extern void RegisterFilterValue64(
            uint applicationHandle,
            string filterValue,
            string filterDescription);

        [DllImport(APM.APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMCSCreateContext")]
        private static extern void CreateContext32(
            uint applicationHandle,
            string filtervalue);

        [DllImport(APM.APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMCSCreateContext")]
        private static extern void CreateContext64(
            uint applicationHandle,
            string filtervalue);

        /// <summary>
        /// requestinfo is a raw pointer, so the caller must pin a buffer of the context size the
        /// native side expects.
        /// </summary>
        [DllImport(APM.APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMAttachContext")]
        private static extern unsafe void AttachContext32Stub(
            uint applicationHandle,
            byte* requestinfo);

        [DllImport(APM.APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMAttachContext")]
        private static extern unsafe void AttachContext64Stub(
            uint applicationHandle,
            byte* requestinfo);

        [DllImport(APM.APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMCSReport")]
        private static extern void Report32(
            uint applicationHandle,
            string filtervalue,
            string reportkey,
            string description);

        [DllImport(APM.APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMCSReport")]
        private static extern void Report64(
            uint applicationHandle,
            string filtervalue,
            string reportkey,
            string description);

        [DllImport(APM.APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMCSReportValue")]
        private static extern void ReportValue32(
            uint applicationHandle,
            string reportkey,
            string key,
            string value);
            
        [DllImport(APM.APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMCSReportValue")]
        private static extern void ReportValue64(
            uint applicationHandle,
            string reportkey,
            string key,
            string value);
	
	    /// <summary>
	    /// size is passed separately from data. The wrapper always sends data.Length so that the
	    /// two cannot disagree.
	    /// </summary>
	    [DllImport(APM.APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMCSReportContent")]
        private static extern void ReportContent32(
            uint applicationHandle,
            string reportkey,
            string filename,
            string mimetype,
            byte[] data,
            ulong size);

        [DllImport(APM.APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMCSReportContent")]
        private static extern void ReportContent64(
            uint applicationHandle,
            string reportkey,
            string filename,
            string mimetype,
            byte[] data,
            ulong size);

	    /// <summary>
	    /// stream is an IUnknown pointer obtained from a managed Stream, not a file handle.
	    /// </summary>
	    [DllImport(APM.APM_LIBRARY32, CharSet = CharSet.Unicode, EntryPoint = "APMCSReportFile")]
        private static extern void ReportFile32(
            uint applicationHandle,
            string reportkey,
            string filename,
            string mimetype,
            IntPtr stream);

        [DllImport(APM.APM_LIBRARY64, CharSet = CharSet.Unicode, EntryPoint = "APMCSReportFile")]
        private static extern void ReportFile64(
            uint applicationHandle,
            string reportkey,
            string filename,
            string mimetype,
            IntPtr stream);

        /// <summary>
        /// This field holds a strong reference to the delegate handed to native code at
        /// registration. It stops the garbage collector from collecting the delegate while the
        /// native library can still call it.
        /// </summary>
        private EnumAppFilterValues enumAppFilterValuesCallback;

        /// <summary>
        /// This wraps an existing handle without registering anything. GetCurrent uses it, and the
        /// callback field stays null on such instances.
        /// </summary>
        private APMApplication(uint _applicationHandle)
        {
            applicationHandle = _applicationHandle;
        }
        /// <summary>
        /// <para>Creates the application object and registers it via RegisterApplication. By
        /// default name and ID are equal, and the tier/tier ID are empty. Using
        /// tiers has the advantage to form a hierarchy of discovered applications. For example,
        /// apply "billing" as a tier for all applications dealing with charging and
        /// separate them from other tiers.</para>
        /// </summary>
        /// <param name="applName"> Name of the application.</param>
        /// <param name="applId">Identifier of the application.</param>
        /// <param name="applTier">Tier of the application.</param>
        /// <param name="applTierId">Tier ID of the application.</param>
        /// <return></return>
        public APMApplication(
            string applName,
            string applId,
            string applTier,
            string applTierId)
        {
			// The handle is reset to 0 before registering, so that RegisterApplication does not
			// short-circuit.
			applicationHandle = 0;
			// The delegate must be created before RegisterApplication runs, because that call
			// passes it to native code. Creating it afterwards would register a null callback.
			enumAppFilterValuesCallback = new EnumAppFilterValues(EnumAppFilterValuesStub);
            RegisterApplication(applName, applId, applTier, applTierId);        
        }

        /// <summary>
        /// This trampoline forwards the native callback to the virtual method, so subclasses can
        /// override EnumAppFilterValuesCallback without handing a new delegate to native code.
        /// </summary>
        public void EnumAppFilterValuesStub()
        {
            EnumAppFilterValuesCallback();
        }

        /// <summary>
        /// This does nothing by default. Override it to register filter values when the native side
        /// asks for them.
        /// </summary>
        public virtual void EnumAppFilterValuesCallback()
        {}

        /// <summary>
        /// <para>Registers the application instance (does not open a session). Must be
        /// called before any TP monitoring occurs. An application can contact
        /// several TP severs- thus Registration is done once for all further sessions with
        /// potentially several TP severs.  Further, sessions can be opened several times and
        /// are attached to the application registration. If the application is already
        /// registered, the existing handle is returned.</para>
        /// </summary>
        /// <param name="applName">Name of the application.</param>
        /// <param name="applId">Identifier of the application.</param>
        /// <param name="applTier">Tier of the application.</param>
        /// <param name="applTierId">Tier ID of the application.</param>
        /// <return>On success, the new application handle is returned (a value greater than
        /// 0).</return>
        public uint RegisterApplication(
            string applName,
            string applId,
            string applTier,
            string applTierId)
        {
            // This makes repeat calls idempotent: once a nonzero handle exists, the native side is
            // not called again, even with different names.
            if (applicationHandle != 0)
            {
                return applicationHandle;
            }
            // A load failure on the 32-bit image clears its flag for all classes, because the
            // flags live on APM.
            if (APM.has32BitLibrary)
            {
                try
                {
					applicationHandle = RegisterApplication32(
						applName,
						applId,
						applTier,
						applTierId,
						enumAppFilterValuesCallback);
                    // The native result is stored as is. A return of 0 leaves the object
                    // unregistered, so a later call will try again.
                    return applicationHandle;
                }
                catch (System.DllNotFoundException) { APM.has32BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has32BitLibrary = false; }
            }
            // This is reached only when the 32-bit import is unavailable or failed to load.
            if (APM.has64BitLibrary)
            {
                try
                {
					applicationHandle = RegisterApplication64(
						applName,
						applId,
						applTier,
						applTierId,
						enumAppFilterValuesCallback);
                    return applicationHandle;
                }
                catch (System.DllNotFoundException) { APM.has64BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has64BitLibrary = false; }
            }
            // When neither library loads, the handle is still 0.
            return applicationHandle;
        }
        
        /// <summary>
        /// <para>Gets the current application of the current thread. This method is
        /// equivalent to the c++ constructor APM.APMApplication(bool forThread=true).</para>
        /// </summary>
        /// <param></param>
        /// <return>the application of the current thread.</return>
        public static APMApplication GetCurrent()
        {
            // The handle stays 0 if neither library answers. The returned object then carries
            // handle 0.
            uint applicationHandle = 0;
            if (APM.has32BitLibrary)
            {
                try
                {
                    applicationHandle = GetCurrentApplication32();
                }
                catch (System.DllNotFoundException) { APM.has32BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has32BitLibrary = false; }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    applicationHandle = GetCurrentApplication64();
                }
                catch (System.DllNotFoundException) { APM.has64BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has64BitLibrary = false; }
            }
            // The object is built through the private constructor. No callback delegate is
            // attached and nothing is registered.
            return new APMApplication(applicationHandle);
        }

        /// <summary>
        /// <para>Unregisters the application instance from the application
        /// management. When calling if the C# object is used afterwards, following calls may fail in
        /// the library.  </para>
        /// </summary>
        /// <param></param>
        /// <return></return>
        public void Unregister()
        {
            // An EntryPointNotFoundException returns at once without trying the 64-bit image,
            // because the loaded library is assumed to be the right one.
            if (APM.has32BitLibrary)
            {
                try
                {
                    UnregisterApplication32(applicationHandle);
                    // The handle field is not cleared after unregistering. A later
                    // RegisterApplication on this object would return the old handle without
                    // registering again.
                    return;
                }
                catch (System.EntryPointNotFoundException) { return; }
                catch (System.DllNotFoundException) { APM.has32BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has32BitLibrary = false; }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    UnregisterApplication64(applicationHandle);
                }
                catch (System.EntryPointNotFoundException) { }
                catch (System.DllNotFoundException) { APM.has64BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has64BitLibrary = false; }
            }
        }

        /// <summary>
        /// <para>Registers variable context value. Such values can be included in the naming
        /// rules so that individual profiling can be configured dynamically. The certificate
        /// number or the language attribute in an HTTP request download could act as a profiling
        /// filter using this mechanism. Filter values are managed internally by
        /// APM. Unused or inactive values are removed automatically (i.e. not regarded as
        /// discovered applications). To activate a filter value create a context (see also
        /// APMApplication.CreateContext) using the filter value after the registration.
        /// This method is equivalent to the c++ method
        /// APM.APMApplication.RegisterFilterValue(string filterValue, string
        /// filterDescription).</para>
        /// </summary>
        /// <param name="filterValue">the filter value that should be registered.</param> 
        /// <param name="filterDescription">the description of the filter value.</param> 
        /// <return></return>
        public void RegisterFilterValue(string filterValue, string filterDescription)
        {
            // Filter values are tied to applicationHandle. On an object with handle 0 the native
            // side receives 0.
            if (APM.has32BitLibrary)
            {
                try
                {
                    RegisterFilterValue32(applicationHandle, filterValue, filterDescription);
                    // The return after success keeps the 64-bit import from being tried as well.
                    return;
                }
                catch (System.DllNotFoundException) { APM.has32BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has32BitLibrary = false; }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    RegisterFilterValue64(applicationHandle, filterValue, filterDescription);
                }
                catch (System.DllNotFoundException) { APM.has64BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has64BitLibrary = false; }
            }
        }


        /// <summary>
        /// <para>Creates a new context (identifier) to connect to an existing transaction. All
        /// context methods are equivalent to the c++ methods and described in more detail
        /// there.</para>
        /// </summary>
        /// <param name="filtervalue">A context identifier allows to specify the context relation to
        /// a transaction (session), so that events/actions/reports can be assigned to this
        /// transaction.  , e.g. a session identifier could be used as filtervalue.</param> 
        /// <return></return>
        public void CreateContext(string filtervalue)
        {
            // A missing entry point is not caught here, unlike Report. An
            // EntryPointNotFoundException from either import reaches the caller.
            if (APM.has32BitLibrary)
            {
                try
                {
                    CreateContext32(applicationHandle, filtervalue);
                    return;
                }
                catch (System.DllNotFoundException) { APM.has32BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has32BitLibrary = false; }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    CreateContext64(applicationHandle, filtervalue);
                }
                catch (System.DllNotFoundException) { APM.has64BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has64BitLibrary = false; }
            }
        }


        /// <summary>
        /// <para>Obtains the current application context (see Monitoring of Thread Execution
        /// methods). This method is equivalent to the c++ method
        /// APM.APMApplication.GetContext(byte[] requestinfo).</para>
        /// </summary>
        /// <param name="requestinfo">The request information or header to be sent with the
        /// backend function as a ref parameter.</param> 
        /// <return>True if there was a current context of the application. In case of
        /// true, the function returns the request information of the current context. In case
        /// of false, in some circumstances it may be an error. Anyway no information is
        /// returned next to the current context information.</return>
        public bool GetContext(ref byte[] requestinfo)
        {
            // This delegates to the static APM members, which act on the current thread and do not
            // use this object's handle.
            return APM.GetContext(out requestinfo);
        }


        /// <summary>
        /// <para>Attaches the current thread to the received request information (context) of
        /// another thread or tier, e.g. the header of an incoming request, so that what follows
        /// belongs to that transaction.</para>
        /// </summary>
        /// <param name="requestinfo">Request information (context) received from the calling
        /// application, e.g. obtained there from GetContext or GetSyncMark.</param>
        /// <return></return>
        public void AttachContext(byte[] requestinfo)
        {
            unsafe
            {
                fixed (byte* buffer = requestinfo)
                {
                    if (APM.has32BitLibrary)
                    {
                        try
                        {
                            AttachContext32Stub(applicationHandle, buffer);
                            return;
                        }
                        catch (System.DllNotFoundException) { APM.has32BitLibrary = false; }
                        catch (System.BadImageFormatException) { APM.has32BitLibrary = false; }
                    }
                    if (APM.has64BitLibrary)
                    {
                        try
                        {
                            AttachContext64Stub(applicationHandle, buffer);
                        }
                        catch (System.DllNotFoundException) { APM.has64BitLibrary = false; }
                        catch (System.BadImageFormatException) { APM.has64BitLibrary = false; }
                    }
                }
            }
        }


        /// <summary>
        /// Releases the context (see Monitoring of Thread Execution
        /// methods) of the current thread. This method is equivalent to the c++ methods
        /// APM.APMCSApplication::ReleaseContext and APM.ReleaseContext.
        /// </summary>
        /// <return></return>
        public void ReleaseContext()
        {
            // The release acts on the calling thread's context, whichever application object it is
            // called on.
            APM.ReleaseContext();
        }


        /// <summary>
        /// <para>Synchronizes the current application context with the received
        /// request information (context) of a thread context of another application session. Use
        /// this method in incoming requests, such as web server applications (HTTP), session
        /// connection (SNMP) or asynchronous message event handlers (e.g. MQSeries event
        /// handlers). These handlers receive requests which have been injected in a transaction by
        /// the calling application. This method is equivalent to the c++ method
        /// APM.APMApplication.SyncContext(byte[] requestinfo).</para>
        /// </summary>
        /// <param name="requestinfo">Request information or context of another thread (valid
        /// context). The info has most likely been received from the calling application.</param> 
        /// <return></return>
		[Obsolete("SyncContext is deprecated, please remove the call (no replacement needed).")]
        public void SyncContext(byte[] requestinfo)
        {}


        /// <summary>
        /// <para>Gets the current synkronisation mark of the current thread which e.g. can be
        /// used on page access time and displayed on the page. This method is equivalent to the c++
        /// method APM.APMApplication.GetSyncMark(byte[] syncMark).</para>
        /// </summary>
        /// <param name="syncMark">The sync mark as a ref parameter.</param> 
        /// <return>true if there is an open context in the current thread.In this case the
        /// variable syncMark contains the current synchronization mark. false is returned if the
        /// current thread has no active context. Only in this case the return value syncMark is
        /// set to the default context of the current application (pertaining to the current
        /// thread).</return>
        public bool GetSyncMark(ref byte[] syncMark)
        {
            // The sync mark is read from the current thread and not from this application handle.
            return APM.GetSyncMark(out syncMark);
        }


        /// <summary>
        /// <para>Sets the synkronisation mark on the current thread. This information has been
        /// set by the backend function or session and now is sent to the frontend and is set in the
        /// current thread to obtain the appropriate marker for the application. This method is
        /// equivalent to the c++ method
        /// APM.APMApplication.SetSyncMark(byte[] syncMark).</para>
        /// </summary>
        /// <param name="syncMark">a valid sync mark. E.g. obtained from GetSyncMark</param> 
        /// <return></return>
        public void SetSyncMark(byte[] syncMark)
        {
            // The mark is applied to the calling thread.
            APM.SetSyncMark(syncMark);
        }


        /// <summary>
        /// <para>Specifies whether the current thread has an opened context or not. This
        /// method is equivalent to the c++ method
        /// APM.APMApplication.HasActiveContext(unsigned char level).</para>
        /// </summary>
        /// <param name="level">the minimum level of an active event. Events with this
        /// or higher levels are considered in the determination if the user disconnect is
        /// delayed because an open context is active</param> 
        /// <return></return>
        public bool HasActiveContext(byte level)
        {
            // The result reflects the calling thread only.
            return APM.HasActiveContext(level);
        }


        /// <summary>
        /// <para>Sends a discrete report. Its parameters are the filter value, the key path of the
        /// report, and the description of the report. This method is equivalent to the c++ method
        /// APM.APMCSApplication.Report(string filtervalue, string reportkey, string
        /// description).</para>
        /// </summary>
        /// <param name="filtervalue">Unique filter value identifying the transaction.</param>
        /// <param name="reportkey">key of the report to be updated</param>
        /// <param name="description">description to be connected with the reportkey (optional)</param>
        /// <return></return>
        public void Report(string filtervalue, string reportkey, string description)
        {
            // An EntryPointNotFoundException is swallowed and the 64-bit import is tried next, so
            // a library without this export just drops the report.
            if (APM.has32BitLibrary)
            {
                try
                {
                    Report32(applicationHandle, filtervalue, reportkey, description);
                    // Without this return, a report sent through the 32-bit library would also be
                    // attempted through the 64-bit import.
                    return;
                }
                catch (System.EntryPointNotFoundException) { }
                catch (System.DllNotFoundException) { APM.has32BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has32BitLibrary = false; }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    Report64(applicationHandle, filtervalue, reportkey, description);
                }
                catch (System.EntryPointNotFoundException) { }
                catch (System.DllNotFoundException) { APM.has64BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has64BitLibrary = false; }
            }
        }


        /// <summary>
        /// <para>Sends a value information for a report. The value information is accumulated in
        /// the report specified by key and sent together with the report. If the report is not
        /// present, it will be sent together with this value information. Its parameters are the
        /// key path of the report, the key of the value and the value to accumulate. This method
        /// is equivalent to the c++ method
        /// APM.APMCSReportValue(uint applicationHandle, char const* reportkey, char const*
        /// key, char const* value).</para>
        /// </summary>
        /// <param name="reportkey">the report to be updated.</param> 
        /// <param name="key">the key of the value data to be updated.</param> 
        /// <param name="value">the value to accumulate.</param> 
        /// <return></return>
        public void ReportValue(string reportkey, string key, string value)
        {
            // This follows the same fallback as Report. Missing exports and missing libraries are
            // silent, and the value is lost.
            if (APM.has32BitLibrary)
            {
                try
                {
                    ReportValue32(applicationHandle, reportkey, key, value);
                    return;
                }
                catch (System.EntryPointNotFoundException) { }
                catch (System.DllNotFoundException) { APM.has32BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has32BitLibrary = false; }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    ReportValue64(applicationHandle, reportkey, key, value);
                }
                catch (System.EntryPointNotFoundException) { }
                catch (System.DllNotFoundException) { APM.has64BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has64BitLibrary = false; }
            }
        }


        /// <summary>
        /// <para> Sends the content with a report. It does not mean that the content goes into
        /// persistent memory. This method is equivalent to the c++ method
        /// APM.APMCSReportContent(uint applicationHandle, char const* reportkey,
        /// char const* filename, char const* mimetype, data ,size_t size).</para>
        /// </summary>
        /// <param name="reportkey">the report to be updated.</param> 
        /// <param name="filename">the name of the content.</param> 
        /// <param name="mimetype">the mime type of the content.</param>
        /// <param name="data">the raw form content data.</param>
        /// <return></return>
        public void ReportContent(string reportkey, string filename, string mimetype, ref byte[] data)
        {
            // data must not be null, because data.Length is read to compute the size argument.
            if (APM.has32BitLibrary)
            {
                try
                {
                    // The array is marshalled for the call only. The native side gets its length
                    // in bytes as a 64-bit size. For example, a 1024-byte array is sent with size
                    // 1024.
                    ReportContent32(applicationHandle, reportkey, filename, mimetype, data, (ulong)data.Length);
                    return;
                }
                catch (System.EntryPointNotFoundException) { }
                catch (System.DllNotFoundException) { APM.has32BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has32BitLibrary = false; }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
	        	    ReportContent64(applicationHandle, reportkey, filename, mimetype, data, (ulong)data.Length);
                }
                catch (System.EntryPointNotFoundException) { }
                catch (System.DllNotFoundException) { APM.has64BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has64BitLibrary = false; }
            }
        }


		/// <summary>
		///  <para>Sends contents of a file, given as stream. This method is equivalent to the c++ method
		/// APM.APMCSReportFile(uint applicationHandle, char const* reportkey, char
		/// const* filename, char const* mimetype, void* p_stream).</para>
		/// </summary>
		/// <param name="reportkey">report to be updated.</param> 
		/// <param name="filename">the name of the content.</param> 
		/// <param name="mimetype">the mime type of the content.</param>
		/// <param name="stream">the file stream.</param>
		/// <return></return>
        public void ReportFile(string reportkey, string filename, string mimetype, Stream stream)
        {
            // The stream is turned into a COM IUnknown pointer so the native side can query it for
            // a stream interface.
            if (APM.has32BitLibrary)
            {
                try
                {
                    // Need to hand the interface of the stream object to get "QueryInterface"
                    // which is on the wrapper interface, not the .NET interface.
                    IntPtr iUnknownForObject = Marshal.GetIUnknownForObject(stream);
                    // The reference taken by GetIUnknownForObject must be balanced by exactly one
                    // Release after the native call, also when the call throws.
                    try { ReportFile32(applicationHandle, reportkey, filename, mimetype, iUnknownForObject); }
                    finally { Marshal.Release(iUnknownForObject); }
                    return;
                }
                catch (System.EntryPointNotFoundException) { }
                catch (System.DllNotFoundException) { APM.has32BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has32BitLibrary = false; }
            }
            // This path builds its own IUnknown reference, separate from the 32-bit attempt, and
            // releases it the same way.
            if (APM.has64BitLibrary)
            {
                try
                {
                    // Need to hand the interface of the stream object to get "QueryInterface"
                    // which is on the wrapper interface, not the .NET interface.
                    IntPtr iUnknownForObject = Marshal.GetIUnknownForObject(stream);
                    // The native call must finish using the pointer before the Release in the
                    // finally drops this reference.
                    try { ReportFile64(applicationHandle, reportkey, filename, mimetype, iUnknownForObject); }
                    finally { Marshal.Release(iUnknownForObject); }
                }
                catch (System.EntryPointNotFoundException) { }
                catch (System.DllNotFoundException) { APM.has64BitLibrary = false; }
                catch (System.BadImageFormatException) { APM.has64BitLibrary = false; }
            }
        }
    }
}
