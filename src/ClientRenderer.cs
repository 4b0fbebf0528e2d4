/*
 * Starts the game client with the first graphics mode that passes its checks and opens a game
 * window, logging each step to a file that is cleared at every launch. LaunchClient first reuses a
 * client already running from the folder or its OpenGL copy, then reads the saved preference and
 * hands an ordered renderer list to StartVerified. For each renderer, CreateAttempt builds the
 * start settings, setting or clearing the driver variables and running hardware probes in a
 * separate child process. StartAttempt then starts the client and waits until a window with the
 * expected title has stayed up for half a second.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.IO;

namespace Brarero {
    internal static class ClientRenderer {
        /// <summary>
        /// Command-line switches passed to the child process that CheckInChild starts to request a
        /// probe.
        /// </summary>
        internal const string ProbeArgument = "--probe-client-renderer";
        internal const string NativeProbeArgument = "--probe-native-opengl";
        /// <summary>
        /// Environment variable names and values given to the client; both variables are removed
        /// before each attempt so inherited values do not carry into another mode.
        /// </summary>
        internal const string DriverVariable = "GALLIUM_DRIVER";
        internal const string SoftwareDriver = "llvmpipe";
        internal const string HardwareDriver = "d3d12";
        internal const string AdapterVariable = "MESA_D3D12_DEFAULT_ADAPTER_NAME";
        /// <summary>
        /// Time a probe child gets before it is killed and counted as failed.
        /// </summary>
        internal const int StartupCheckMilliseconds = 4000;

        /// <summary>
        /// Field order matches the native window class record that RegisterClass reads; Procedure
        /// is marshaled as a native function pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WindowClass {
            public uint Style;
            public WindowProcedure Procedure;
            public int ExtraClassBytes;
            public int ExtraWindowBytes;
            public IntPtr Instance;
            public IntPtr Icon;
            public IntPtr Cursor;
            public IntPtr Background;
            public string MenuName;
            public string Name;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct AdapterDescription {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Name;
            public uint VendorId, DeviceId, SubsystemId, Revision;
            public UIntPtr DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
            public uint AdapterLuidLow, AdapterLuidHigh, Flags;
        }

        /// <summary>
        /// Signatures for functions reached by pointer: the first two take the COM object itself as
        /// their first argument, and the others are OpenGL and context exports resolved by Export.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int EnumAdapters1(IntPtr factory,
            uint index, out IntPtr adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetDesc1(IntPtr adapter,
            out AdapterDescription description);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr WindowProcedure(IntPtr window,
            uint message, IntPtr wParam, IntPtr lParam);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr WglCreateContext(IntPtr dc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate bool WglDeleteContext(IntPtr context);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate bool WglMakeCurrent(IntPtr dc, IntPtr context);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void GlClear(uint mask);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void GlClearColor(float red,
            float green, float blue, float alpha);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint GlGetError();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr GlGetString(uint name);

        /// <summary>
        /// Native pixel format record for ChoosePixelFormat and SetPixelFormat; field order and
        /// widths must stay as they are, and Size must hold its marshaled size.
        /// </summary>
        private struct PixelFormat {
            public ushort Size; public ushort Version; public uint Flags;
            public byte PixelType, ColorBits, RedBits, RedShift, GreenBits, GreenShift, BlueBits, BlueShift;
            public byte AlphaBits, AlphaShift, AccumBits, AccumRedBits, AccumGreenBits, AccumBlueBits, AccumAlphaBits;
            public byte DepthBits, StencilBits, AuxBuffers, LayerType, Reserved;
            public uint LayerMask, VisibleMask, DamageMask;
        }

        [DllImport("dxgi.dll", PreserveSig = true)] private static extern int CreateDXGIFactory1(ref Guid interfaceId,
            out IntPtr factory);
        [DllImport("d3d12.dll", PreserveSig = true)] private static extern int D3D12CreateDevice(IntPtr adapter,
            uint featureLevel, ref Guid interfaceId, IntPtr device);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr LoadLibraryEx(
            string file, IntPtr fileHandle, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr GetModuleHandle(string module);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)] private static extern IntPtr GetProcAddress(
            IntPtr module, string function);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern ushort RegisterClass(ref WindowClass windowClass);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr DefWindowProc(IntPtr window, uint message,
            IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr CreateWindowEx(uint extendedStyle,
            string className, string name, uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu,
            IntPtr instance, IntPtr parameter);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool DestroyWindow(IntPtr window);
        [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr GetDC(IntPtr window);
        [DllImport("user32.dll", SetLastError = true)] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [DllImport("gdi32.dll", SetLastError = true)] private static extern int ChoosePixelFormat(IntPtr dc, ref PixelFormat format);
        [DllImport("gdi32.dll", SetLastError = true)] private static extern bool SetPixelFormat(IntPtr dc, int choice,
            ref PixelFormat format);

        /// <summary>
        /// Builds the try order. Compatibility or "software" gives only software; "opengl" puts
        /// native OpenGL first; anything else, including "auto" and "d3d12", puts the Direct3D 12
        /// driver first. For example, "opengl" gives opengl, d3d12, llvmpipe.
        /// </summary>
        internal static string[] RendererOrder(string preference, bool compatibility) {
            return compatibility || preference == "software" ? new[] { SoftwareDriver }
                : (preference == "opengl" ? new[] { "opengl", HardwareDriver, SoftwareDriver }
                : new[] { HardwareDriver, "opengl", SoftwareDriver });
        }

        /// <summary>
        /// Reads the saved engine choice from the profile folder; a missing, unreadable or unknown
        /// value, or a file over 32 bytes, gives "auto".
        /// </summary>
        internal static string ReadRendererPreference(string profile) {
            try {
                FileInfo file = new FileInfo(Path.Combine(profile, "graphics-engine.txt"));
                if (file.Exists && file.Length <= 32) {
                    string value = File.ReadAllText(file.FullName).Trim();
                    if (value == "opengl" || value == HardwareDriver || value == "software") return value;
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return "auto";
        }

        /// <summary>
        /// Returns null to make StartVerified skip this renderer; file errors from preparing the
        /// OpenGL copy propagate instead.
        /// </summary>
        private static ProcessStartInfo CreateAttempt(string folder, string renderer, Action<string> log) {
            string executable = Path.Combine(folder, "BrareroClient.exe");
            if (renderer == "opengl") {
                // Native OpenGL is tested in a child with no adapter, so a crash or hang there
                // only fails the probe.
                if (!CheckInChild(folder, NativeProbeArgument, null)) {
                    log("The Windows OpenGL driver did not pass the hardware probe.");
                    return null;
                }
                // Native mode runs the copy made by PrepareNativeClient instead of the client in
                // the folder.
                executable = PrepareNativeClient(folder);
            }
            ProcessStartInfo start = new ProcessStartInfo(executable) {
                WorkingDirectory = folder, UseShellExecute = false
            };
            // Inherited driver settings are cleared first so each mode starts from the same
            // environment.
            start.EnvironmentVariables.Remove(DriverVariable);
            start.EnvironmentVariables.Remove(AdapterVariable);
            if (renderer == HardwareDriver) {
                // The Direct3D 12 mode needs both bundled OpenGL libraries in the folder; without
                // them it is skipped with no log line.
                if (!File.Exists(Path.Combine(folder, "opengl32.dll"))
                    || !File.Exists(Path.Combine(folder, "libgallium_wgl.dll"))) return null;
                string adapter = FindCompatibleAdapter();
                log("Direct3D 12 adapter: " + (adapter ?? "none"));
                // Skipped when no adapter is found or when the child probe with that adapter
                // fails; the adapter name that passed is handed on to the client.
                if (string.IsNullOrWhiteSpace(adapter) || !CheckInChild(folder, ProbeArgument, adapter)) return null;
                start.EnvironmentVariables[DriverVariable] = HardwareDriver;
                start.EnvironmentVariables[AdapterVariable] = adapter;
            } else if (renderer == SoftwareDriver) start.EnvironmentVariables[DriverVariable] = SoftwareDriver;
            return start;
        }

        /// <summary>
        /// Copies the client and the listed libraries into a subfolder, overwriting on every call,
        /// and returns the copy's path. opengl32.dll is not in the list, and one already in the
        /// subfolder is refused. Under the usual library search order, the copied client therefore
        /// does not load the folder's bundled opengl32.dll.
        /// </summary>
        internal static string PrepareNativeClient(string folder) {
            string native = Path.Combine(folder, Updater.NativeRuntimeName);
            Directory.CreateDirectory(native);
            Updater.NoLinks(native);
            if (File.Exists(Path.Combine(native, "opengl32.dll")))
                throw new IOException("Windows OpenGL runtime contains an unexpected OpenGL library.");
            string[] files = { "BrareroClient.exe", "init.lua", "glew32.dll", "libwinpthread-1.dll",
                "libzip.dll", "libbz2-1.dll", "liblzma-5.dll", "libzstd.dll", "zlib1.dll" };
            foreach (string file in files) {
                string source = Path.Combine(folder, file);
                string target = Path.Combine(native, file);
                Updater.NoLinks(source);
                Updater.NoLinks(target);
                File.Copy(source, target, true);
            }
            return Path.Combine(native, "BrareroClient.exe");
        }

        /// <summary>
        /// Per-user log path, emptied at the start of each LaunchClient.
        /// </summary>
        internal static string StartupLogPath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SoltaLin", "client-startup.log"); }
        }

        /// <summary>
        /// Entry point; software selects the software-only order, and any exception is logged with
        /// its full text and rethrown.
        /// </summary>
        internal static void LaunchClient(string folder, bool software) {
            string path = StartupLogPath;
            // Clearing the log may fail; the launch goes on without it.
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, ""); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Each line is prefixed with a round-trip timestamp; write failures are ignored so
            // that logging never stops the launch.
            Action<string> log = message => {
                try { File.AppendAllText(path, DateTimeOffset.Now.ToString("o") + " " + message + Environment.NewLine); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            };
            log("Launcher " + BuildInfo.Version + ", client folder " + folder);
            try {
                // A client already running from this folder or its OpenGL copy is reused when its
                // window appears within 45 seconds. If it exits first, a new client is started. If
                // neither happens, the TimeoutException ends the launch.
                using (Process running = FindRunningClient(folder)) {
                    if (running != null) {
                        log("Client already running, PID " + running.Id);
                        if (WaitForGameWindow(running, 45000, log)) return;
                    }
                }
                // Roaming profile folder where the engine choice file is read.
                string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "OTClientV8", "BrareroOT-Pack");
                string preference = ReadRendererPreference(profile);
                log("Graphics preference: " + (software ? "software shortcut" : preference));
                StartVerified(folder, RendererOrder(preference, software), 45000, log);
            } catch (Exception error) { log(error.ToString()); throw; }
        }

        /// <summary>
        /// Tries each renderer in order and returns once one opens its window. File, access and
        /// Win32 errors are logged and the next renderer is tried. The software renderer, which is
        /// last in every list RendererOrder builds, rethrows them instead. Other exceptions, such
        /// as TimeoutException, end the loop at once.
        /// </summary>
        internal static void StartVerified(string folder, string[] renderers, int deadline, Action<string> log) {
            int lastCode = 0;
            foreach (string renderer in renderers) {
                try {
                    ProcessStartInfo start = CreateAttempt(folder, renderer, log);
                    if (start == null) continue;
                    lastCode = StartAttempt(start, renderer, deadline, log, out bool opened);
                    if (opened) return;
                } catch (Win32Exception error) {
                    log(renderer + ": " + error.Message);
                    if (renderer == SoftwareDriver) throw;
                } catch (IOException error) {
                    log(renderer + ": " + error.Message);
                    if (renderer == SoftwareDriver) throw;
                } catch (UnauthorizedAccessException error) {
                    log(renderer + ": " + error.Message);
                    if (renderer == SoftwareDriver) throw;
                }
            }
            // Reached when no window opened; lastCode is the last exit code seen, or 0 when no
            // attempt started, e.g. -1 is shown as 0xFFFFFFFF.
            throw new InvalidOperationException("BrareroClient.exe: 0x" + lastCode.ToString("X8"));
        }

        /// <summary>
        /// Starts the client and waits for its window; opened tells the caller whether to stop
        /// trying.
        /// </summary>
        private static int StartAttempt(ProcessStartInfo start, string renderer, int deadline, Action<string> log, out bool opened) {
            log("Starting " + start.FileName + ", renderer " + renderer);
            using (Process client = Process.Start(start)) {
                if (client == null) throw new InvalidOperationException("BrareroClient.exe returned no process.");
                log("PID " + client.Id);
                opened = WaitForGameWindow(client, deadline, log);
                // ExitCode is read only when the window did not open, which WaitForGameWindow
                // reports only after the process has exited.
                return opened ? 0 : client.ExitCode;
            }
        }

        /// <summary>
        /// Polls every 100 ms. Returns false once the process has exited. Returns true once a
        /// window titled with "BrareroOT" at the start has been seen on consecutive polls for at
        /// least 500 ms. Throws TimeoutException when the deadline passes. For example, a window
        /// first seen at 1200 ms and kept returns on the first poll at or after 1700 ms.
        /// </summary>
        private static bool WaitForGameWindow(Process client, int deadline, Action<string> log) {
            Stopwatch clock = Stopwatch.StartNew();
            long stableSince = -1;
            do {
                if (client.HasExited) {
                    log("Exited before opening the game window, code 0x" + client.ExitCode.ToString("X8"));
                    return false;
                }
                // Process caches the window handle and title, so they are refreshed on every poll.
                client.Refresh();
                if (client.MainWindowHandle != IntPtr.Zero && client.MainWindowTitle.StartsWith("BrareroOT",
                        StringComparison.OrdinalIgnoreCase)) {
                    if (stableSince < 0) stableSince = clock.ElapsedMilliseconds;
                    if (clock.ElapsedMilliseconds - stableSince >= 500) {
                        log("Game window opened in " + clock.ElapsedMilliseconds + " ms");
                        return true;
                    }
                } else stableSince = -1;
                System.Threading.Thread.Sleep(100);
            } while (clock.ElapsedMilliseconds < deadline);
            throw new TimeoutException();
        }

        /// <summary>
        /// Returns the first process named BrareroClient whose executable is the folder's client
        /// or its OpenGL copy, compared by full path ignoring case. The caller owns the returned
        /// object and disposes it; every other process object is disposed here.
        /// </summary>
        private static Process FindRunningClient(string folder) {
            string installed = Path.Combine(folder, "BrareroClient.exe");
            string native = Path.Combine(folder, Updater.NativeRuntimeName, "BrareroClient.exe");
            Process[] processes = Process.GetProcessesByName("BrareroClient");
            Process selected = null;
            foreach (Process process in processes) {
                try {
                    if (selected == null && !process.HasExited) {
                        // Reading the module path can fail for processes this one cannot inspect
                        // or that exit meanwhile; such processes are skipped.
                        string path = process.MainModule.FileName;
                        if (string.Equals(path, Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase)
                            || string.Equals(path, Path.GetFullPath(native), StringComparison.OrdinalIgnoreCase))
                            selected = process;
                    }
                } catch (Win32Exception) { } catch (InvalidOperationException) { }
                if (!ReferenceEquals(process, selected)) process.Dispose();
            }
            return selected;
        }

        /// <summary>
        /// Runs SelfUpdate.Executable hidden with a probe switch in the client folder. The probe
        /// passes only if the child exits with code 0 within StartupCheckMilliseconds. A hung child
        /// is killed and fails, and a start failure also returns false.
        /// </summary>
        private static bool CheckInChild(string folder, string argument, string adapter) {
            try {
                ProcessStartInfo start = new ProcessStartInfo(SelfUpdate.Executable, argument) {
                    WorkingDirectory = folder, UseShellExecute = false, CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                start.EnvironmentVariables.Remove(DriverVariable);
                start.EnvironmentVariables.Remove(AdapterVariable);
                // With an adapter, the child gets the same driver variables the client would get;
                // without one, both stay cleared.
                if (adapter != null) {
                    start.EnvironmentVariables[DriverVariable] = HardwareDriver;
                    start.EnvironmentVariables[AdapterVariable] = adapter;
                }
                using (Process child = Process.Start(start)) {
                    if (child == null) return false;
                    if (child.WaitForExit(StartupCheckMilliseconds)) return child.ExitCode == 0;
                    // The child may exit between the wait and the kill, which makes Kill throw.
                    try { child.Kill(); } catch (InvalidOperationException) { }
                    return false;
                }
            } catch (Win32Exception) { return false; } catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// Walks graphics adapters by index and returns the name of the first one that IsHardware
        /// accepts and that can create a Direct3D 12 device. Returns null when enumeration ends or
        /// fails, or when the system libraries or entry points are missing. Each adapter and the
        /// factory are released in finally blocks.
        /// </summary>
        internal static string FindCompatibleAdapter() {
            Guid factoryId = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
            Guid deviceId = new Guid("189819f1-1db6-4b57-be54-1821339b85f7");
            IntPtr factory = IntPtr.Zero;
            try {
                if (CreateDXGIFactory1(ref factoryId, out factory) < 0 || factory == IntPtr.Zero) return null;
                // Factory and adapter methods are called through the object's function table by
                // slot number via ComMember.
                EnumAdapters1 enumerateAdapters = ComMember<EnumAdapters1>(factory, 12);
                for (uint index = 0; ; index++) {
                    IntPtr adapter = IntPtr.Zero;
                    try {
                        // A failing call or a null adapter marks the end of the list and ends the
                        // search with null.
                        if (enumerateAdapters(factory, index, out adapter) < 0 || adapter == IntPtr.Zero) return null;
                        AdapterDescription description;
                        if (ComMember<GetDesc1>(adapter, 10)(adapter, out description) >= 0
                            && IsHardware(description.Flags, description.Name)
                            && D3D12CreateDevice(adapter, 0xb000, ref deviceId, IntPtr.Zero) >= 0)
                            return description.Name;
                    } finally { if (adapter != IntPtr.Zero) Marshal.Release(adapter); }
                }
            } catch (DllNotFoundException) { return null; } catch (EntryPointNotFoundException) { return null; }
            finally { if (factory != IntPtr.Zero) Marshal.Release(factory); }
        }

        /// <summary>
        /// Rejects adapters with the flag bit of value 2 set, blank names and the two excluded
        /// names. For example, flags 3 gives 3 &amp; 2 = 2 and is rejected, while flags 0 with any
        /// other non-blank name passes.
        /// </summary>
        internal static bool IsHardware(uint flags, string name) {
            return (flags & 2) == 0 && !string.IsNullOrWhiteSpace(name)
                && !name.StartsWith("Microsoft Basic ", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("Microsoft Remote Display Adapter", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Probes the folder's bundled opengl32.dll; an adapter name is required because
        /// ProbeOpenGl then demands it in the renderer string.
        /// </summary>
        internal static bool ProbeMesa(string folder, string adapter) {
            if (string.IsNullOrWhiteSpace(adapter)) return false;
            return ProbeOpenGl(Path.Combine(folder, "opengl32.dll"), adapter);
        }

        /// <summary>
        /// Probes the system copy of opengl32.dll with no adapter check.
        /// </summary>
        internal static bool ProbeNativeOpenGl() {
            return ProbeOpenGl(Path.Combine(Environment.SystemDirectory, "opengl32.dll"), null);
        }

        /// <summary>
        /// Requires a non-blank renderer and a version starting with a digit from 2 to 9, then
        /// rejects any renderer containing one of the listed software names, ignoring case. For
        /// example, version "1.1.0" fails, and so does version "4.5" with a renderer containing
        /// "llvmpipe".
        /// </summary>
        internal static bool IsAcceleratedOpenGl(string renderer, string version) {
            if (string.IsNullOrWhiteSpace(renderer) || string.IsNullOrWhiteSpace(version)
                || version[0] < '2' || version[0] > '9') return false;
            foreach (string software in new[] { "GDI Generic", "Microsoft Basic", SoftwareDriver, "softpipe",
                    "SwiftShader", "Software Rasterizer", " WARP" })
                if (renderer.IndexOf(software, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }

        /// <summary>
        /// Loads the given OpenGL library, creates a 64 by 64 window that is never shown, gives its
        /// device context a pixel format, and creates a context through the library's own exports.
        /// The probe passes only when IsAcceleratedOpenGl accepts the strings, the renderer starts
        /// with "D3D12 (" and contains the adapter name when one is given, and a clear leaves no
        /// OpenGL error. A missing export gives false.
        /// </summary>
        private static bool ProbeOpenGl(string libraryPath, string adapter) {
            IntPtr library = LoadLibraryEx(libraryPath, IntPtr.Zero, 0x00000008);
            if (library == IntPtr.Zero) return false;
            WindowClass windowClass = new WindowClass {
                Style = 0x00000023, Instance = GetModuleHandle(null), Name = "BrareroRendererProbe",
                Procedure = DefWindowProc
            };
            // A zero atom means registration failed, so the probe fails.
            if (RegisterClass(ref windowClass) == 0) return false;
            IntPtr window = CreateWindowEx(0, windowClass.Name, null, 0x80000000, 0, 0, 64, 64,
                IntPtr.Zero, IntPtr.Zero, windowClass.Instance, IntPtr.Zero);
            try {
                if (window == IntPtr.Zero) return false;
                IntPtr dc = GetDC(window);
                if (dc == IntPtr.Zero) return false;
                try {
                    // ChoosePixelFormat picks the closest format the device supports; Size must
                    // match the marshaled record.
                    PixelFormat format = new PixelFormat {
                        Size = (ushort)Marshal.SizeOf(typeof(PixelFormat)), Version = 1,
                        Flags = 0x25, ColorBits = 32, RedBits = 8, GreenBits = 8, BlueBits = 8, AlphaBits = 8
                    };
                    int choice = ChoosePixelFormat(dc, ref format);
                    if (choice == 0 || !SetPixelFormat(dc, choice, ref format)) return false;
                    // Both cleanup functions are resolved before the context exists so that the
                    // finally block below can call them.
                    WglMakeCurrent make = Export<WglMakeCurrent>(library, "wglMakeCurrent");
                    WglDeleteContext delete = Export<WglDeleteContext>(library, "wglDeleteContext");
                    IntPtr context = Export<WglCreateContext>(library, "wglCreateContext")(dc);
                    if (context == IntPtr.Zero) return false;
                    try {
                        if (!make(dc, context)) return false;
                        GlGetString getString = Export<GlGetString>(library, "glGetString");
                        // A null string pointer becomes null, which IsAcceleratedOpenGl rejects
                        // before any other use.
                        string rendererText = Marshal.PtrToStringAnsi(getString(0x1f01));
                        string versionText = Marshal.PtrToStringAnsi(getString(0x1f02));
                        if (!IsAcceleratedOpenGl(rendererText, versionText)
                            || (adapter != null && (!rendererText.StartsWith("D3D12 (",
                                StringComparison.OrdinalIgnoreCase)
                                || rendererText.IndexOf(adapter, StringComparison.OrdinalIgnoreCase) < 0))) return false;
                        Export<GlClearColor>(library, "glClearColor")(0, 0, 0, 1);
                        Export<GlClear>(library, "glClear")(0x00004000);
                        return Export<GlGetError>(library, "glGetError")() == 0;
                    } finally { make(IntPtr.Zero, IntPtr.Zero); delete(context); }
                } finally { ReleaseDC(window, dc); }
            } catch (EntryPointNotFoundException) { return false; }
            finally { if (window != IntPtr.Zero) DestroyWindow(window); GC.KeepAlive(windowClass.Procedure); }
        }

        /// <summary>
        /// Reads the table pointer stored at the start of the object, then the entry at index times
        /// pointer size, e.g. slot 12 in a 64-bit process is byte offset 96.
        /// </summary>
        private static T ComMember<T>(IntPtr instance, int index) where T : class {
            IntPtr table = Marshal.ReadIntPtr(instance);
            IntPtr function = Marshal.ReadIntPtr(table, index * IntPtr.Size);
            return Marshal.GetDelegateForFunctionPointer(function, typeof(T)) as T;
        }

        /// <summary>
        /// Resolves an export from the given library; a missing one throws
        /// EntryPointNotFoundException, which ProbeOpenGl turns into false.
        /// </summary>
        private static T Export<T>(IntPtr library, string name) where T : class {
            IntPtr function = GetProcAddress(library, name);
            if (function == IntPtr.Zero) throw new EntryPointNotFoundException(name);
            return Marshal.GetDelegateForFunctionPointer(function, typeof(T)) as T;
        }
    }

}
