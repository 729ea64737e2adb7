/*
 * Tests drive Program's static entry points and check its private static state. CheckParameter
 * turns one switch into `_enActionType` and `_strErrorMessage`, which are read back by reflection,
 * and ExecuteAction is then expected to return false. A separate test takes the tool's named mutex
 * itself, then starts the built tool and expects exit code 0.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using PowerActionTool.Properties;
using Xunit;
using appCommon = ApplicationCommon;

namespace PowerActionTool.Tests
{
    /// <summary>
    /// One test a job. They share Program's static state, so they stay in one class and run in turn.
    /// </summary>
    public class ProgramTests
    {
        private static object ReadField(string strName)
        {
            // GetValue(null) reads a static field. If the name is wrong, GetField returns null and
            // this call throws instead of returning.
            return (typeof(Program).GetField(strName, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }

        /// <summary>
        /// CheckParameter sets the action and the message that Run shows, and here the action fails.
        /// </summary>
        private static void AssertActionFailsHere(string strSwitch, Program.ActionType enAction, string strMessage)
        {
            Assert.True(Program.CheckParameter(new[] { strSwitch }));
            Assert.Equal(enAction, ReadField("_enActionType"));
            Assert.Equal(strMessage, ReadField("_strErrorMessage"));
            Assert.False(Program.ExecuteAction());
        }

        [Fact]
        public void ShutdownFailsHereWithTheShutdownMessage()
        {
            AssertActionFailsHere("-shutdown", Program.ActionType.ACTION_SHUTDOWN, Resources.ERROR_MESSAGE_SHUTDOWN);
        }

        [Fact]
        public void RebootFailsHereWithTheRebootMessage()
        {
            AssertActionFailsHere("-reboot", Program.ActionType.ACTION_REBOOT, Resources.ERROR_MESSAGE_REBOOT);
        }

        [Fact]
        public void HibernationFailsHereWithTheHibernationMessage()
        {
            AssertActionFailsHere("-hibernation", Program.ActionType.ACTION_HIBERNATION, Resources.ERROR_MESSAGE_HIBERNATION);
        }

        [Fact]
        public void NoSwitchSeveralOrAnUnknownOneGiveTheParameterMessage()
        {
            // The cases are no switch, two switches, and "-Shutdown", which expects the switch
            // match to be case-sensitive.
            string[][] wrongInputs = { new string[0], new[] { "-shutdown", "-reboot" }, new[] { "-Shutdown" } };
            foreach (string[] args in wrongInputs)
            {
                // Each bad input runs right after a valid parse, so the message check proves the
                // failing call sets the message itself rather than leaving an earlier one.
                Program.CheckParameter(new[] { "-reboot" });
                Assert.False(Program.CheckParameter(args));
                Assert.Equal(Resources.ERROR_MESSAGE_PARAMETER, ReadField("_strErrorMessage"));
            }
        }

        [Fact]
        public void SecondCopyExitsSilentlyWhileTheNameIsHeld()
        {
            IntPtr hHandle = appCommon.MutexUtility.CreateMutex(IntPtr.Zero, true, Resources.TOOL_NAME);
            Assert.NotEqual(IntPtr.Zero, hHandle);
            // Zero rather than ERROR_ALREADY_EXISTS (183) shows this test created the name, so the
            // started tool is the second holder.
            Assert.Equal(0u, appCommon.MutexUtility.GetLastError());
            try
            {
                // Mono runs the built tool, as the README's start command does.
                using (Process tool = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" -shutdown") { UseShellExecute = false }))
                {
                    // On timeout the process is killed first, so a hung tool does not outlive the
                    // test, and then the assertion fails.
                    bool bExited = tool.WaitForExit(20000);
                    if (!bExited)
                    {
                        tool.Kill();
                    }
                    Assert.True(bExited);
                    Assert.Equal(0, tool.ExitCode);
                }
            }
            finally
            {
                // The finally block releases and closes the handle even when an assertion throws,
                // so the name is free for later runs.
                appCommon.MutexUtility.ReleaseMutex(hHandle);
                appCommon.MutexUtility.CloseHandle(hHandle);
            }
        }
    }
}
