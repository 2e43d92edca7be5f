/*
 * Wraps a native telemetry library, reached through two DLLs (softwaretelemetry32.dll and
 * softwaretelemetry64.dll), behind two managed classes. APMModule registers a named module,
 * describes events and emits them under the handle it receives; APMParameter builds a native
 * parameter list whose pointer EventParam passes along. Every wrapper tries the 32-bit import
 * first and then the 64-bit one, gated by the shared static flags APM.has32BitLibrary and
 * APM.has64BitLibrary. A DllNotFoundException or BadImageFormatException clears the matching flag,
 * so later calls from either class skip that DLL. Construct a module before emitting events, and
 * build and fill a parameter before passing it to EventParam.
 */
using System;
using System.Runtime.InteropServices;

namespace apm
{
    /// <summary>
    /// Holds one native module handle per instance: the constructor obtains it through Register,
    /// every event call passes it, and the finalizer hands it back to the library when the object
    /// is collected.
    /// </summary>
    public class APMModule
    {
        /// <summary>
        /// Zero means "not registered". Register returns early when this is non-zero, so each
        /// instance asks the library for a handle at most once that succeeds. If both DLLs fail, it
        /// stays zero and later event calls would pass zero.
        /// </summary>
        private uint moduleHandle;

        /// <summary>
        /// Each entry point is imported twice under the same EntryPoint name, once per DLL. The
        /// runtime binds a DllImport on its first call, so a missing DLL or one of the wrong
        /// bitness shows up as an exception at the call site. The try/catch blocks below depend on
        /// that.
        /// </summary>
        [DllImport("softwaretelemetry32.dll", EntryPoint = "APMCSRegisterModule", CharSet = CharSet.Unicode)]
        static extern uint APMCSRegisterModule(String moduleName);

        [DllImport("softwaretelemetry64.dll", EntryPoint = "APMCSRegisterModule", CharSet = CharSet.Unicode)]
        static extern uint APMCSRegisterModule64(String moduleName);

        [DllImport("softwaretelemetry32.dll", EntryPoint = "APMCSModuleRegisterEvent", CharSet = CharSet.Unicode)]
        static extern void APMCSModuleRegisterEvent(uint moduleid, ulong eventid, String eventDescription, String parameterDescription);

        [DllImport("softwaretelemetry64.dll", EntryPoint = "APMCSModuleRegisterEvent", CharSet = CharSet.Unicode)]
        static extern void APMCSModuleRegisterEvent64(uint moduleid, ulong eventid, String eventDescription, String parameterDescription);

        [DllImport("softwaretelemetry32.dll", EntryPoint = "APMUnregisterModule", CharSet = CharSet.Unicode)]
        static extern void APMUnregisterModule(uint moduleHandle);

        [DllImport("softwaretelemetry64.dll", EntryPoint = "APMUnregisterModule", CharSet = CharSet.Unicode)]
        static extern void APMUnregisterModule64(uint moduleHandle);

        [DllImport("softwaretelemetry32.dll", EntryPoint = "APMEvent", CharSet = CharSet.Unicode)]
        static extern void APMCSEvent(uint moduleid, ulong eventid, byte level, byte flags);

        [DllImport("softwaretelemetry64.dll", EntryPoint = "APMEvent", CharSet = CharSet.Unicode)]
        static extern void APMCSEvent64(uint moduleid, ulong eventid, byte level, byte flags);

        [DllImport("softwaretelemetry32.dll", EntryPoint = "APMCSEventStr", CharSet = CharSet.Unicode)]
        static extern void APMCSEventStr(uint moduleid, ulong eventid, byte level, byte flags, String param);

        [DllImport("softwaretelemetry64.dll", EntryPoint = "APMCSEventStr", CharSet = CharSet.Unicode)]
        static extern void APMCSEventStr64(uint moduleid, ulong eventid, byte level, byte flags, String param);

        /// <summary>
        /// The IntPtr is the native list pointer held in APMParameter.paramHandle, not a managed
        /// object.
        /// </summary>
        [DllImport("softwaretelemetry32.dll", EntryPoint = "APMEventParam", CharSet = CharSet.Unicode)]
        static extern void APMEventParam(uint moduleid, ulong eventid, byte level, byte flags, IntPtr param);

        [DllImport("softwaretelemetry64.dll", EntryPoint = "APMEventParam", CharSet = CharSet.Unicode)]
        static extern void APMEventParam64(uint moduleid, ulong eventid, byte level, byte flags, IntPtr param);

        /// <summary>
        /// Describes an event id and its parameter layout to the library under the current handle.
        /// If neither DLL can be loaded, both attempts are skipped or caught and the call does
        /// nothing, with no error reported to the caller.
        /// </summary>
        public void RegisterEvent(ulong eventid, String eventDescription, String parameterDescription)
        {
            // The 64-bit attempt below runs only when this block was skipped or its call threw a
            // load failure. A call that succeeds returns at once, so the event is never sent
            // twice.
            if (APM.has32BitLibrary)
            {
                try
                {
                    APMCSModuleRegisterEvent(moduleHandle, eventid, eventDescription, parameterDescription);
                    return;
                }
                catch (DllNotFoundException)
                {
                    // Clearing the shared flag makes every later wrapper in both classes skip the
                    // 32-bit DLL for the rest of the process. One failed load therefore settles
                    // the choice of DLL.
                    APM.has32BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has32BitLibrary = false;
                }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    APMCSModuleRegisterEvent64(moduleHandle, eventid, eventDescription, parameterDescription);
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has64BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has64BitLibrary = false;
                }
            }
        }

        /// <summary>
        /// Called only from the finalizer here. Unlike the other wrappers, it also catches
        /// EntryPointNotFoundException and then returns. So a DLL that loads but lacks the
        /// unregister export ends the attempt without trying the other DLL.
        /// </summary>
        void Unregister()
        {
            if (APM.has32BitLibrary)
            {
                try
                {
                    APMUnregisterModule(moduleHandle);
                    return;
                }
                catch (EntryPointNotFoundException)
                {
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has32BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has32BitLibrary = false;
                }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    APMUnregisterModule64(moduleHandle);
                }
                catch (EntryPointNotFoundException)
                {
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has64BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has64BitLibrary = false;
                }
            }
        }

        /// <summary>
        /// Starts from the unregistered state and registers at once, so a new instance is ready to
        /// emit events. The handle Register returns is discarded here, but it is kept in
        /// moduleHandle.
        /// </summary>
        public APMModule(string name)
        {
            moduleHandle = 0;
            Register(name);
        }

        /// <summary>
        /// Runs on the finalizer thread at a time the garbage collector chooses, not when the
        /// caller is done with the instance. It passes whatever handle is stored, including zero if
        /// registration never succeeded.
        /// </summary>
        ~APMModule()
        {
            Unregister();
        }

        /// <summary>
        /// Returns the existing handle when one is set. For example, a second Register("x") on an
        /// instance holding handle 5 returns 5 with no native call. Otherwise it asks the first DLL
        /// that loads for a handle and stores the result.
        /// </summary>
        public uint Register(string name)
        {
            // This guard is what makes the call from the constructor and any later explicit call
            // safe to repeat without creating a second native module.
            if (moduleHandle != 0)
                return moduleHandle;

            if (APM.has32BitLibrary)
            {
                try
                {
                    // The value is stored before returning, so later event calls and the finalizer
                    // use the same handle.
                    moduleHandle = APMCSRegisterModule(name);
                    return moduleHandle;
                }
                catch (DllNotFoundException)
                {
                    APM.has32BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has32BitLibrary = false;
                }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    moduleHandle = APMCSRegisterModule64(name);
                    return moduleHandle;
                }
                catch (DllNotFoundException)
                {
                    APM.has64BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has64BitLibrary = false;
                }
            }
            // Reached only when both attempts were skipped or threw a load failure. It returns
            // zero unless a handle had been set earlier, and then it returns that handle.
            return moduleHandle;
        }

        /// <summary>
        /// Emits an event that carries no payload. The level and flags bytes go to the native call
        /// unchanged, and the same 32-then-64 fallback applies.
        /// </summary>
        public void Event(ulong eventid, byte level, byte flags)
        {
            if (APM.has32BitLibrary)
            {
                try
                {
                    APMCSEvent(moduleHandle, eventid, level, flags);
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has32BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has32BitLibrary = false;
                }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    APMCSEvent64(moduleHandle, eventid, level, flags);
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has64BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has64BitLibrary = false;
                }
            }
        }

        /// <summary>
        /// Emits an event with a single string payload. CharSet.Unicode marshals param as a UTF-16
        /// string for the native call.
        /// </summary>
        public void EventStr(ulong eventid, byte level, byte flags, String param)
        {
            if (APM.has32BitLibrary)
            {
                try
                {
                    APMCSEventStr(moduleHandle, eventid, level, flags, param);
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has32BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has32BitLibrary = false;
                }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    APMCSEventStr64(moduleHandle, eventid, level, flags, param);
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has64BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has64BitLibrary = false;
                }
            }
        }

        /// <summary>
        /// Emits an event whose payload is the native list built up in param. param must not be
        /// null: reading param.paramHandle would throw NullReferenceException, which none of these
        /// catch blocks handle.
        /// </summary>
        public void EventParam(ulong eventid, byte level, byte flags, APMParameter param)
        {
            if (APM.has32BitLibrary)
            {
                try
                {
                    APMEventParam(moduleHandle, eventid, level, flags, param.paramHandle);
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has32BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has32BitLibrary = false;
                }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    APMEventParam64(moduleHandle, eventid, level, flags, param.paramHandle);
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has64BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has64BitLibrary = false;
                }
            }
        }
    }

    /// <summary>
    /// Owns one native parameter list pointer. The constructor allocates it, the Add methods append
    /// typed values to it, and the finalizer frees it. Build and fill an instance before passing it
    /// to APMModule.EventParam.
    /// </summary>
    public class APMParameter
    {
        /// <summary>
        /// Public, so EventParam can read the pointer directly. It stays IntPtr.Zero if neither DLL
        /// could allocate a list in the constructor.
        /// </summary>
        public IntPtr paramHandle;

        [DllImport("softwaretelemetry32.dll", EntryPoint = "APMParamInit", CharSet = CharSet.Unicode)]
        static extern IntPtr APMParam32Init();

        [DllImport("softwaretelemetry64.dll", EntryPoint = "APMParamInit", CharSet = CharSet.Unicode)]
        static extern IntPtr APMParam64Init();

        /// <summary>
        /// The Add entry points return an IntPtr, but the managed Add methods discard it.
        /// paramHandle keeps the pointer set by the constructor.
        /// </summary>
        [DllImport("softwaretelemetry32.dll", EntryPoint = "APMParamAdd32", CharSet = CharSet.Unicode)]
        static extern IntPtr APMParam32AddUInt32(IntPtr param, uint value);

        [DllImport("softwaretelemetry64.dll", EntryPoint = "APMParamAdd32", CharSet = CharSet.Unicode)]
        static extern IntPtr APMParam64AddUInt32(IntPtr param, uint value);

        [DllImport("softwaretelemetry32.dll", EntryPoint = "APMParamAdd64", CharSet = CharSet.Unicode)]
        static extern IntPtr APMParam32AddUInt64(IntPtr param, ulong value);

        [DllImport("softwaretelemetry64.dll", EntryPoint = "APMParamAdd64", CharSet = CharSet.Unicode)]
        static extern IntPtr APMParam64AddUInt64(IntPtr param, ulong value);

        [DllImport("softwaretelemetry32.dll", EntryPoint = "SWTCSParamAddString", CharSet = CharSet.Unicode)]
        static extern IntPtr APMParam32AddString(IntPtr param, String value);

        [DllImport("softwaretelemetry64.dll", EntryPoint = "SWTCSParamAddString", CharSet = CharSet.Unicode)]
        static extern IntPtr APMParam64AddString(IntPtr param, String value);

        [DllImport("softwaretelemetry32.dll", EntryPoint = "APMParamFree", CharSet = CharSet.Unicode)]
        static extern IntPtr APMParam32Free(IntPtr param);

        [DllImport("softwaretelemetry64.dll", EntryPoint = "APMParamFree", CharSet = CharSet.Unicode)]
        static extern IntPtr APMParam64Free(IntPtr param);

        /// <summary>
        /// Allocates the native list through the first DLL that loads. If both attempts fail, the
        /// object is still created, with paramHandle left at its default of zero.
        /// </summary>
        public APMParameter()
        {
            if (APM.has32BitLibrary)
            {
                try
                {
                    paramHandle = APMParam32Init();
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has32BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has32BitLibrary = false;
                }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    paramHandle = APMParam64Init();
                }
                catch (DllNotFoundException)
                {
                    APM.has64BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has64BitLibrary = false;
                }
            }
        }

        /// <summary>
        /// Frees the list through the first DLL whose flag is still set, on the finalizer thread at
        /// a time the garbage collector chooses. The pointer goes to that DLL whichever one
        /// allocated it.
        /// </summary>
        ~APMParameter()
        {
            if (APM.has32BitLibrary)
            {
                try
                {
                    APMParam32Free(paramHandle);
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has32BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has32BitLibrary = false;
                }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    APMParam64Free(paramHandle);
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has64BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has64BitLibrary = false;
                }
            }
        }

        /// <summary>
        /// Appends one 32-bit unsigned value to the native list. The entry point's return value is
        /// not used.
        /// </summary>
        public void AddInt32(uint value)
        {
            if (APM.has32BitLibrary)
            {
                try
                {
                    APMParam32AddUInt32(paramHandle, value);
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has32BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has32BitLibrary = false;
                }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    APMParam64AddUInt32(paramHandle, value);
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has64BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has64BitLibrary = false;
                }
            }
        }

        /// <summary>
        /// Appends one 64-bit unsigned value to the native list through the "APMParamAdd64" export.
        /// It uses the same fallback as the other wrappers.
        /// </summary>
        public void AddInt64(ulong value)
        {
            if (APM.has32BitLibrary)
            {
                try
                {
                    APMParam32AddUInt64(paramHandle, value);
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has32BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has32BitLibrary = false;
                }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    APMParam64AddUInt64(paramHandle, value);
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has64BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has64BitLibrary = false;
                }
            }
        }

        /// <summary>
        /// Appends a string to the native list through the "SWTCSParamAddString" export. The value
        /// is marshalled as UTF-16 because of CharSet.Unicode.
        /// </summary>
        public void AddString(String value)
        {
            if (APM.has32BitLibrary)
            {
                try
                {
                    APMParam32AddString(paramHandle, value);
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has32BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has32BitLibrary = false;
                }
            }
            if (APM.has64BitLibrary)
            {
                try
                {
                    APMParam64AddString(paramHandle, value);
                    return;
                }
                catch (DllNotFoundException)
                {
                    APM.has64BitLibrary = false;
                }
                catch (BadImageFormatException)
                {
                    APM.has64BitLibrary = false;
                }
            }
        }
    }

    delegate void EnumAppFilterValues();
}
