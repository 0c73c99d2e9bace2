/*
 * Sets a Windows service's delayed automatic start and its failure recovery actions. Each public
 * method builds the native structure that ChangeServiceConfig2 expects in unmanaged memory, passes
 * it to ChangeConfig, and frees it in a finally block. ChangeConfig opens the service control
 * manager and then the service, applies that one info level, and closes both handles. If any step
 * fails, it throws a Win32Exception carrying the last Windows error.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace CSHelpers
{
    /// <summary>
    /// What the service control manager does after a service fails (SC_ACTION_TYPE).
    /// </summary>
    public enum RecoverAction
    {
        None = 0,
        Restart = 1,
        Reboot = 2,
        RunCommand = 3
    }

    /// <summary>
    /// One recovery step: the action the service control manager takes, and how long in
    /// milliseconds it waits before taking it. Both values go unchanged into one SC_ACTION.
    /// </summary>
    public class FailureAction
    {
        public FailureAction(RecoverAction action, int delayMs)
        {
            Action = action;
            Delay = delayMs;
        }

        public RecoverAction Action { get; private set; }

        public int Delay { get; private set; }
    }

    /// <summary>
    /// Changes the settings of a Windows service that ServiceController cannot change, through
    /// advapi32's ChangeServiceConfig2.
    /// </summary>
    public class ServiceConfigurator
    {
        private const int SC_MANAGER_CONNECT = 0x0001;
        private const int SERVICE_CHANGE_CONFIG = 0x0002;
        private const int SERVICE_START = 0x0010;
        private const int SERVICE_CONFIG_FAILURE_ACTIONS = 2;
        private const int SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3;

        /// <summary>
        /// Sequential layout makes the marshaled struct match the native SERVICE_FAILURE_ACTIONS
        /// field for field. The pointers are 4 or 8 bytes depending on the process, so the struct's
        /// size is taken from Marshal.SizeOf rather than a constant.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_FAILURE_ACTIONS
        {
            public int dwResetPeriod;
            public IntPtr lpRebootMsg;
            public IntPtr lpCommand;
            public int cActions;
            public IntPtr lpsaActions;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, int desiredAccess);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, int desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr service, int infoLevel, IntPtr info);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        private readonly ServiceController service;

        public ServiceConfigurator(ServiceController service)
        {
            this.service = service;
        }

        /// <summary>
        /// Sets or clears the delayed flag; the flag only affects a service whose start type is
        /// automatic.
        /// </summary>
        public void ChangeDelayedAutoStart(bool delayed)
        {
            // SERVICE_DELAYED_AUTO_START_INFO is one BOOL.
            IntPtr info = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                Marshal.WriteInt32(info, delayed ? 1 : 0);
                ChangeConfig(SERVICE_CONFIG_DELAYED_AUTO_START_INFO, info);
            }
            finally
            {
                Marshal.FreeHGlobal(info);
            }
        }

        /// <summary>
        /// The actions after the first, second and later failures; resetPeriod is the number of
        /// seconds without a failure after which the failure count is reset.
        /// </summary>
        public void SetRecoveryOptions(FailureAction first, FailureAction second, FailureAction subsequent, int resetPeriod)
        {
            // The array's order is the order of the failures the actions answer. Each entry must
            // be non-null: a null one throws NullReferenceException while the block is filled,
            // before the service is touched.
            FailureAction[] actions = { first, second, subsequent };
            // Each SC_ACTION is two 32-bit fields: the action type and its delay in milliseconds.
            IntPtr actionArray = Marshal.AllocHGlobal(actions.Length * 8);
            IntPtr info = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_FAILURE_ACTIONS)));
            try
            {
                // Example: a restart after 60000 ms as the second action writes 1 at offset 8 and
                // 60000 at offset 12 of the 24-byte block.
                for (int i = 0; i < actions.Length; i++)
                {
                    Marshal.WriteInt32(actionArray, i * 8, (int)actions[i].Action);
                    Marshal.WriteInt32(actionArray, i * 8 + 4, actions[i].Delay);
                }
                // lpRebootMsg and lpCommand stay zero, which ChangeServiceConfig2 reads as leaving
                // the reboot message and the command unchanged.
                SERVICE_FAILURE_ACTIONS failureActions = new SERVICE_FAILURE_ACTIONS
                {
                    dwResetPeriod = resetPeriod,
                    cActions = actions.Length,
                    lpsaActions = actionArray
                };
                // false because info is fresh memory with no earlier structure in it to release.
                Marshal.StructureToPtr(failureActions, info, false);
                ChangeConfig(SERVICE_CONFIG_FAILURE_ACTIONS, info);
            }
            finally
            {
                // Both blocks are freed only after ChangeConfig returns, because the native call
                // reads the actions through the pointer in info.
                Marshal.FreeHGlobal(info);
                Marshal.FreeHGlobal(actionArray);
            }
        }

        private void ChangeConfig(int infoLevel, IntPtr info)
        {
            // "." is ServiceController's name for the local computer, which OpenSCManager takes as
            // null.
            IntPtr scManager = OpenSCManager(service.MachineName == "." ? null : service.MachineName, null, SC_MANAGER_CONNECT);
            if (scManager == IntPtr.Zero)
                throw new Win32Exception();
            try
            {
                // A restart action needs the right to start the service.
                IntPtr handle = OpenService(scManager, service.ServiceName, SERVICE_CHANGE_CONFIG | SERVICE_START);
                if (handle == IntPtr.Zero)
                    throw new Win32Exception();
                try
                {
                    if (!ChangeServiceConfig2(handle, infoLevel, info))
                        throw new Win32Exception();
                }
                finally
                {
                    CloseServiceHandle(handle);
                }
            }
            finally
            {
                CloseServiceHandle(scManager);
            }
        }
    }
}
