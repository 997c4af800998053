/*
 * Runs the updater as a Windows service. OnStart sets the log path and registers the UpdaterCom
 * class factory with COM on a dedicated MTA thread. It then hardens the system updater directory,
 * configures service recovery, refreshes the scheduled tasks, starts a 5-minute heartbeat timer
 * and launches an installation pass in the background. OnStop revokes the COM registration with
 * the cookie stored by that thread. Log appends to UpdaterService.log beside the executable,
 * rotating it past 2 MiB and falling back to Program.Log when the file can't be used.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using Microsoft.Win32;

namespace UlaaUpdateAssistant
{
    class UpdaterService : ServiceBase
    {
        /// <summary>
        /// Held in a field so the timer stays referenced for the life of the service.
        /// </summary>
        private System.Threading.Timer timer;
        /// <summary>
        /// Null until OnStart runs; until then Log throws internally and falls back to Program.Log.
        /// </summary>
        private static string? logFilePath = null;
        private static readonly string logDirectory = "UpdaterServiceBackupLogs";
        /// <summary>
        /// 2,097,152 bytes is 2 MiB; rotation triggers only once the file is strictly larger than
        /// this.
        /// </summary>
        private static readonly long MaxLogFileSize = 2097152L;
        /// <summary>
        /// Written by the COM registration thread and read by OnStop. It stays 0 if registration
        /// failed or has not finished yet.
        /// </summary>
        private uint classObjectCookie;
        [DllImport("ole32.dll")]
        private static extern int CoInitializeEx(IntPtr pvReserved, int dwCoInit);

        [DllImport("ole32.dll")]
        private static extern int CoInitializeSecurity(
            IntPtr pSecDesc,
            int cAuthSvc,
            IntPtr asAuthSvc,
            IntPtr pReserved1,
            RpcAuthnLevel dwAuthnLevel,
            RpcImpLevel dwImpLevel,
            IntPtr pAuthList,
            EoAuthnCap dwCapabilities,
            IntPtr pReserved3);

        // MTA threading init
        private const int COINIT_MULTITHREADED = 0;

        // Register as local server
        private const int CLSCTX_LOCAL_SERVER = 4;
        /// <summary>
        /// MULTIPLEUSE lets one registered factory serve every activation request instead of just
        /// the first.
        /// </summary>
        private const int REGCLS_MULTIPLEUSE = 1;

        [DllImport("ole32.dll")]
        private static extern int CoRegisterClassObject(
            ref Guid rclsid,
            [MarshalAs(UnmanagedType.Interface)] IClassFactory pUnk,
            int dwClsContext,
            int flags,
            out uint lpdwRegister);

        [DllImport("ole32.dll")]
        public static extern int CoRevokeClassObject(uint dwRegister);
        // COM class factory interface
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        Guid("00000001-0000-0000-C000-000000000046")]
        public interface IClassFactory
        {
            [PreserveSig]
            int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);

            [PreserveSig]
            int LockServer(bool fLock);
        }

        // Generic factory implementation
        public class ComClassFactory<T> : IClassFactory where T : new()
        {
            /// <summary>
            /// Creates a fresh T for each activation, then queries its IUnknown for the interface
            /// the client asked for. The temporary IUnknown reference is released, so only
            /// ppvObject holds a reference. pUnkOuter is not used.
            /// </summary>
            public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
            {
                IntPtr unknown = Marshal.GetIUnknownForObject(new T());
                int hr = Marshal.QueryInterface(unknown, ref riid, out ppvObject); // the interface the client asked for
                Marshal.Release(unknown);
                return hr;
            }

            public int LockServer(bool fLock)
            {
                // Lock counts are not tracked; every call reports success.
                return 0; // S_OK
            }
        }

        public UpdaterService()
        {
            ServiceName = "Ulaa Update Assistant Service";
            // Without this flag, OnSessionChange is never called.
            CanHandleSessionChangeEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            // Set first because Log cannot write to this file until the path exists.
            logFilePath = Path.Combine(Utils.GetExecutableDir(), "UpdaterService.log");
            // RegisterComClassObjects runs on a dedicated MTA thread.
            Thread comThread = new Thread(RegisterComClassObjects) { IsBackground = true };
            // MTA matches the COINIT_MULTITHREADED initialization that runs inside
            // RegisterComClassObjects.
            comThread.SetApartmentState(ApartmentState.MTA);
            comThread.Start();

            Utils.HardenSystemDirectory(Constants.SystemLevelUpdaterDirPath);

            ServiceInstaller.ConfigureServiceRecovery("Ulaa Update Assistant Service");

            // The restart task is removed before the system-level task is scheduled again.
            TaskScheduler.RemoveScheduledTaskIfExists("RestartUlaaUpdater");
            TaskScheduler.ScheduleSystemLevelTask("Ulaa Update Assistant Service");
            // Start a timer that triggers every 5 minutes
            timer = new System.Threading.Timer(TimerCallback, null, TimeSpan.Zero, TimeSpan.FromMinutes(5));
            // Run the installation check in the background
            Task.Run(HandleInstallationInBackground);
            

        }

        protected override void OnStop()
        {
            CoRevokeClassObject(classObjectCookie);
            Log($"Service stopped at {DateTime.Now}");
            
        }

        private void RegisterComClassObjects()
        {
            // Each failing step logs its HRESULT in hex and returns, leaving classObjectCookie at
            // 0.
            int hr = CoInitializeEx(IntPtr.Zero, COINIT_MULTITHREADED);
            if (hr < 0)
            {
                Log($"CoInitializeEx failed with error: 0x{hr:X}");
                return;
            }
            // -1 lets COM choose the authentication services. PacketPrivacy requires encrypted
            // calls, and Identify lets the server identify callers but not impersonate them. The
            // setting is process-wide.
            hr = CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero,
                RpcAuthnLevel.PacketPrivacy, RpcImpLevel.Identify, IntPtr.Zero, EoAuthnCap.None, IntPtr.Zero);

            if (hr < 0)
            {
                Log($"CoInitializeSecurity failed with error: 0x{hr:X}");
                return;
            }
            Log("COM security initialized successfully.");

            var factory = new ComClassFactory<UpdaterCom>();

            // Register for local server, REGCLS_MULTIPLEUSE
            Guid updaterClsid = typeof(UpdaterCom).GUID;
            // The cookie stored here is what OnStop later passes to CoRevokeClassObject.
            hr = CoRegisterClassObject(ref updaterClsid, factory, CLSCTX_LOCAL_SERVER, REGCLS_MULTIPLEUSE, out classObjectCookie);
            if (hr < 0)
            {
                Log($"CoRegisterClassObject failed with error: 0x{hr:X}");
                return;
            }
            Log("Registered COM Class object.");
        }



        private static void HandleInstallationInBackground()
        {
            // Run the installation handler in a separate thread
            try
            {
                Log("Running Installation from service");
                var ulaaUpdateAssistant = new UlaaUpdateAssistant();
                // The run is started without being awaited, so only a failure in constructing the
                // object or queuing the task reaches the catch below.
                _ = Task.Run(() => ulaaUpdateAssistant.RunAsBackgroundTask(false, true));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // On each logon the system-level task is scheduled again; every other session event is
            // only logged.
            if (changeDescription.Reason == SessionChangeReason.SessionLogon) // Detect logon
            {
                Log("New User Logs on");
                TaskScheduler.ScheduleSystemLevelTask("Ulaa Update Assistant Service");
            }
            else
            {
                Log("Default Case..");
            }
            base.OnSessionChange(changeDescription);
        }
        
        private void TimerCallback(object? state)
        {
            // This method will be called every 5 minutes
            Log("Service is running at " + DateTime.Now.ToString());
        }

        public static void Log(string message)
        {
            try
            {
                if (logFilePath is null)
                {
                    throw new Exception("Log file path will be null");
                }

                // Rotate the service log once it grows past the size limit
                if (File.Exists(logFilePath) && new FileInfo(logFilePath).Length > MaxLogFileSize)
                {
                    Utils.RotateLogs(logDirectory, logFilePath);
                }

                // Opened and closed on every call. FileShare.ReadWrite lets other handles keep the
                // file open during the append.
                using var stream = new FileStream(logFilePath!, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                var writer = new StreamWriter(stream) { AutoFlush = true };
                // Console output and error are pointed at this file's writer on every call.
                Console.SetOut(writer);
                Console.SetError(writer);
                Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}");
            }
            catch (Exception ex)
            {
                // Any failure, including a missing path before OnStart, sends the message to the
                // program log with a [service] prefix.
                Program.Log($"[service] {message} (service log unavailable: {ex.Message})");
            }
        }

        // Definitions for required COM security enums:
        public enum RpcAuthnLevel
        {
            /// <summary>
            /// Authentication levels for CoInitializeSecurity; only PacketPrivacy is used here.
            /// </summary>
            Default = 0,
            None = 1,
            Connect = 2,
            Call = 3,
            Packet = 4,
            PacketIntegrity = 5,
            PacketPrivacy = 6
        }

        /// <summary>
        /// Impersonation levels for CoInitializeSecurity; only Identify is used here.
        /// </summary>
        public enum RpcImpLevel
        {
            Default = 0,
            Anonymous = 1,
            Identify = 2,
            Impersonate = 3,
            Delegate = 4
        }

        /// <summary>
        /// Capability flags for CoInitializeSecurity; only None is passed here.
        /// </summary>
        public enum EoAuthnCap
        {
            None = 0x0,
            MutualAuth = 0x1,
            StaticCloaking = 0x20,
            DynamicCloaking = 0x40,
            MakeFullSIC = 0x100,
            Default = 0x800,
        }
    }
}
