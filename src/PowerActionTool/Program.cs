/*
 * Command-line tool that performs one power action on the machine: shut down, reboot or hibernate.
 * Main lets only one instance run by taking a named mutex; it then calls Run, which validates the
 * arguments and then executes the action. CheckParameter must run before ExecuteAction, because it
 * stores both the chosen action and the error message Run shows on failure in static fields. Each
 * failure, and any exception, ends in an error message box instead of an exit code.
 */
using System;
using System.Windows.Forms;
using appCommon = ApplicationCommon;

namespace PowerActionTool
{
    internal class Program
    {
        public enum ActionType
        {
            ACTION_SHUTDOWN,
            ACTION_REBOOT,
            ACTION_HIBERNATION
        }
        // Valeur initiale.
        private static ActionType _enActionType = ActionType.ACTION_SHUTDOWN;
        /// <summary>
        /// Matched exactly and case-sensitively by the switch in CheckParameter, so "-Shutdown" is
        /// rejected.
        /// </summary>
        private const string COMMAND_SHUTDOWN = "-shutdown";
        private const string COMMAND_REBOOT = "-reboot";
        private const string COMMAND_HIBERNATION = "-hibernation";
        /// <summary>
        /// Shown only if no later step replaces it; CheckParameter always overwrites it, so in
        /// practice Run shows a parameter or action-specific message.
        /// </summary>
        private static string _strErrorMessage = Properties.Resources.ERROR_MESSAGE_DEFAULT;

        /// <summary>
        /// The mutex is named after the tool and requested with initial ownership, so a second
        /// launch finds the name already taken and leaves without acting.
        /// </summary>
        private static void Main(string[] args)
        {
            IntPtr hHandle = appCommon.MutexUtility.CreateMutex(IntPtr.Zero, true, Properties.Resources.TOOL_NAME);
            // If the mutex cannot be created at all, the tool exits silently without running.
            if (hHandle == IntPtr.Zero)
            {
                return;
            }
            // GetLastError must be read immediately after CreateMutex; an existing mutex means
            // another instance is running, so this one closes its handle and stops.
            if (appCommon.MutexUtility.GetLastError() == appCommon.MutexUtility.ERROR_ALREADY_EXISTS)
            {
                appCommon.MutexUtility.ReleaseMutex(hHandle);
                appCommon.MutexUtility.CloseHandle(hHandle);
                return;
            }
            // Run handles its own errors and shows them, so the mutex is still released and closed
            // here after a failure.
            Run(args);
            appCommon.MutexUtility.ReleaseMutex(hHandle);
            appCommon.MutexUtility.CloseHandle(hHandle);
        }

        private static void Run(string[] args)
        {
            try
            {
                // On failure _strErrorMessage already holds the reason that CheckParameter chose.
                if (!CheckParameter(args))
                {
                    MessageBox.Show(_strErrorMessage,
                                    Properties.Resources.TOOL_NAME,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error,
                                    MessageBoxDefaultButton.Button1,
                                    MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }
                // Here the message is the action-specific one CheckParameter set, for example
                // ERROR_MESSAGE_REBOOT after "-reboot".
                if (ExecuteAction() == false)
                {
                    MessageBox.Show(_strErrorMessage,
                                    Properties.Resources.TOOL_NAME,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error,
                                    MessageBoxDefaultButton.Button1,
                                    MessageBoxOptions.DefaultDesktopOnly);
                    return;
                }
            }
            catch (Exception e)
            {
                // An exception shows its own text rather than _strErrorMessage.
                MessageBox.Show(e.Message,
                                Properties.Resources.TOOL_NAME,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error,
                                MessageBoxDefaultButton.Button1,
                                MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        public static bool CheckParameter(string[] strParams)
        {
            // Zero arguments and more than one argument are both rejected, so "-reboot -shutdown"
            // fails rather than choosing one.
            if (strParams.Length != 1)
            {
                _strErrorMessage = Properties.Resources.ERROR_MESSAGE_PARAMETER;
                return (false);
            }

            bool bRet = false;
            // Each valid switch sets both the action and the message to show if that action fails
            // later.
            switch (strParams[0])
            {
                case COMMAND_SHUTDOWN:
                    _enActionType = ActionType.ACTION_SHUTDOWN;
                    _strErrorMessage = Properties.Resources.ERROR_MESSAGE_SHUTDOWN;
                    bRet = true;
                    break;

                case COMMAND_REBOOT:
                    _enActionType = ActionType.ACTION_REBOOT;
                    _strErrorMessage = Properties.Resources.ERROR_MESSAGE_REBOOT;
                    bRet = true;
                    break;

                case COMMAND_HIBERNATION:
                    _enActionType = ActionType.ACTION_HIBERNATION;
                    _strErrorMessage = Properties.Resources.ERROR_MESSAGE_HIBERNATION;
                    bRet = true;
                    break;

                default:
                    _strErrorMessage = Properties.Resources.ERROR_MESSAGE_PARAMETER;
                    break;
            }
            return (bRet);
        }

        /// <summary>
        /// Reads _enActionType, so its result depends on CheckParameter having run; without that
        /// call the shutdown default applies.
        /// </summary>
        public static bool ExecuteAction()
        {
            // Stays false for any value outside the three cases, which Run reports as a failure.
            bool bRet = false;
            switch (_enActionType)
            {
                case ActionType.ACTION_SHUTDOWN:
                    bRet = appCommon.PowerUtility.Shutdown();
                    break;

                case ActionType.ACTION_REBOOT:
                    bRet = appCommon.PowerUtility.Reboot();
                    break;

                case ActionType.ACTION_HIBERNATION:
                    bRet = appCommon.PowerUtility.Hibernation();
                    break;
            }
            return (bRet);
        }
    }
}
