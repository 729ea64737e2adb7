/*
 * Declares the Win32 imports, flags, power-broadcast constants and power-setting GUIDs needed to
 * force a shutdown, reboot or hibernation. Shutdown, Reboot and Hibernation each call
 * SetPrivileges first. SetPrivileges opens the current process token, looks up the LUID for
 * SeShutdownPrivilege, enables it with AdjustTokenPrivileges and then closes the token through
 * MutexUtility.CloseHandle. Shutdown and Reboot stop if that step fails and otherwise call
 * ExitWindowsEx with EWX_FORCE added. No state is kept between calls, and every method is static.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ApplicationCommon
{
    /// <summary>
    /// Forced shutdown, reboot and hibernation first enable SeShutdownPrivilege in the process
    /// token. Hibernation then goes through Windows Forms.
    /// </summary>
    internal class PowerUtility
    {
        //***保存されるイベント用GUID***
        //*バッテリ状態を検知するためのGUID
        public static Guid GUID_BATTERY_PERCENTAGE_REMAINING = new Guid("A7AD8041-B45A-4CAE-87A3-EECBB468A9E1");
        //*モニタ電源を検知するためのGUID
        public static Guid GUID_MONITOR_POWER_ON = new Guid(0x02731015, 0x4510, 0x4526, 0x99, 0xE6, 0xE5, 0xA1, 0x7E, 0xBD, 0x1A, 0xEA);
        //*ACDC切り替えを行うGUID
        public static Guid GUID_ACDC_POWER_SOURCE = new Guid(0x5D3E9A59, 0xE9D5, 0x4B00, 0xA6, 0xBD, 0xFF, 0x34, 0xFF, 0x51, 0x65, 0x48);
        //*PowerSetting設定の切り替えを行うGUID
        public static Guid GUID_POWERSCHEME_PERSONALITY = new Guid(0x245d8541, 0x3943, 0x4422, 0xb0, 0x25, 0x13, 0xA7, 0x84, 0xF6, 0x79, 0xB7);

        //***使用される定数***
        public enum ExitWindowsFlag : uint
        {
            /// <summary>
            /// The values are bit flags that are OR'd together, so LOGOFF, being zero, is what
            /// remains when no action bit is set.
            /// </summary>
            EWX_LOGOFF = 0x00000000,
            EWX_SHUTDOWN = 0x00000001,
            EWX_REBOOT = 0x00000002,
            EWX_POWEROFF = 0x00000008,
            /// <summary>
            /// FORCE is added to an action rather than used alone: SHUTDOWN|FORCE gives 0x5 and
            /// REBOOT|FORCE gives 0x6.
            /// </summary>
            EWX_FORCE = 0x00000004
        }
        //***Windowsメッセージ定義***
        public const int WM_POWERBROADCAST = 0x0218;
        /// <summary>
        /// These are the wParam values that arrive with WM_POWERBROADCAST, telling a window which
        /// power event occurred.
        /// </summary>
        public const int PBT_APMQUERYSUSPEND = 0x0000;
        public const int PBT_APMQUERYSTANDBY = 0x0001;
        public const int PBT_APMQUERYSUSPENDFAILED = 0x0002;
        public const int PBT_APMQUERYSTANDBYFAILED = 0x0003;
        public const int PBT_APMSUSPEND = 0x0004;
        public const int PBT_APMSTANDBY = 0x0005;
        public const int PBT_APMRESUMECRITICAL = 0x0006;
        public const int PBT_APMRESUMESUSPEND = 0x0007;
        public const int PBT_APMRESUMESTANDBY = 0x0008;
        public const int PBT_APMBATTERYLOW = 0x0009;
        public const int PBT_APMPOWERSTATUSCHANGE = 0x000A;
        public const int PBT_APMOEMEVENT = 0x000B;
        public const int PBT_APMRESUMEAUTOMATIC = 0x0012;
        /// <summary>
        /// This event arrives only for settings registered with RegisterPowerSettingNotification,
        /// such as the GUIDs above, and its lParam carries the changed setting.
        /// </summary>
        public const int PBT_POWERSETTINGCHANGE = 0x8013;

        //***デバイス通知定義***
        // ウインドウハンドルによる受信
        public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        // サービスハンドルによる受信
        public const int DEVICE_NOTIFY_SERVICE_HANDLE = 1;

        //***使用される構造体定義***
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TOKEN_PRIVILEGES
        {
            // 要素数
            public int PrivilegeCount;
            // ローカル固有値
            public long Luid;
            // 属性
            public int Attributes;
        }

        //***使用される外部メソッド定義***
        /// <summary>
        /// シャットダウンの実行
        /// </summary>
        /// <param name="uFlags">動作オプション。フラグの組み合わせによって動作を選択する。</param>
        /// <param name="dwReserved">予約済み。0固定。</param>
        /// <returns>成功かどうか。</returns>
        [DllImport("user32.dll")]
        public static extern bool ExitWindowsEx(ExitWindowsFlag uFlags, int dwReserved);
        /// <summary>
        /// 現プロセスのハンドル取得
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();
        /// <summary>
        /// ユーザアクセストークンを開く
        /// </summary>
        [DllImport("advapi32.dll")]
        static extern bool OpenProcessToken(IntPtr ProcessHandle, UInt32 DesiredAccess, out IntPtr TokenHandle);
        /// <summary>
        /// Windowsの他の機能を動作させるための特権を指定するPrivilege Nameに対する、ローカル固有値(LUID)取得。
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out long lpLuid);
        /// <summary>
        /// シャットダウンなどの特権の有効化
        /// </summary>
        [DllImport("advapi32.dll")]
        static extern bool AdjustTokenPrivileges(IntPtr TokenHandle, bool DisableAllPrivileges, ref TOKEN_PRIVILEGES NewState, int BufferLength, IntPtr PreviousState, IntPtr ReturnLength);

        /// <summary>
        /// hRecipient is read as a window handle or a service status handle, depending on whether
        /// Flags is DEVICE_NOTIFY_WINDOW_HANDLE or DEVICE_NOTIFY_SERVICE_HANDLE; the returned
        /// handle is what UnregisterPowerSettingNotification takes.
        /// </summary>
        [DllImport("User32", CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, int Flags);

        /// <summary>
        /// Takes the handle returned by RegisterPowerSettingNotification, which ends notifications
        /// for that one setting.
        /// </summary>
        [DllImport("User32", CallingConvention = CallingConvention.StdCall)]
        public static extern bool UnregisterPowerSettingNotification(IntPtr handle);

        //***定数***
        const UInt32 TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        /// <summary>
        /// OR'd with TOKEN_ADJUST_PRIVILEGES this requests access mask 0x28 when the token is
        /// opened.
        /// </summary>
        const UInt32 TOKEN_QUERY = 0x00000008;
        /// <summary>
        /// Stored in TOKEN_PRIVILEGES.Attributes so that AdjustTokenPrivileges turns the named
        /// privilege on rather than off.
        /// </summary>
        const int SE_PRIVILEGE_ENABLED = 2;
        /// <summary>
        /// The privilege name passed to LookupPrivilegeValue to obtain the LUID that goes into
        /// TOKEN_PRIVILEGES.
        /// </summary>
        const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        /*----------------------------------------------------*/
        // 関数
        /*----------------------------------------------------*/
        /// <summary>
        /// シャットダウン動作
        /// </summary>
        /// <returns>成功かどうか。</returns>
        public static bool Shutdown()
        {
            //シャットダウンの特権を有効化
            if (!SetPrivileges())
            {
                // ExitWindowsEx is never reached when the privilege could not be enabled.
                return (false);
            }
            //シャットダウンを実行
            return (ExitWindowsEx(ExitWindowsFlag.EWX_SHUTDOWN | ExitWindowsFlag.EWX_FORCE, 0));
        }

        /// <summary>
        /// リブート動作
        /// </summary>
        /// <returns>成功かどうか。</returns>
        public static bool Reboot()
        {
            //シャットダウンの特権を有効化
            if (!SetPrivileges())
            {
                // As in Shutdown, the reboot is not attempted when the privilege step fails.
                return (false);
            }
            //再起動を実行
            return (ExitWindowsEx(ExitWindowsFlag.EWX_REBOOT | ExitWindowsFlag.EWX_FORCE, 0));
        }

        /// <summary>
        /// ハイバネーション動作
        /// </summary>
        /// <returns>成功かどうか。</returns>
        public static bool Hibernation()
        {
            //シャットダウンの特権を有効化
            // Without the privilege SetSuspendState fails by itself, so its answer stands for both.
            SetPrivileges();
            // Hibernate is requested with force set to true, and disableWakeEvent set to false so
            // wake events can still resume the machine.
            return (Application.SetSuspendState(PowerState.Hibernate, true, false));
        }

        /// <summary>
        /// シャットダウン動作の為に、シャットダウンの特権を有効化します。
        /// </summary>
        public static bool SetPrivileges()
        {
            //プラットフォームの確認
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                //NT以外のWindowsは対象外
                return (false);
            }
            //現在のプロセスを取得する
            IntPtr hCurrentProcess = GetCurrentProcess();

            //ユーザーのアクセストークンを開く
            IntPtr hToken;
            // GetCurrentProcess returns a pseudo-handle that needs no closing, so nothing is
            // released on this early return; no token handle was obtained either.
            if (!OpenProcessToken(hCurrentProcess, (TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY), out hToken))
            {
                //アクセストークンが取得できなかった？
                return (false);
            }

            //***シャットドーンの特権を有効化***
            //□シャットダウンの特権を表す構造体を初期化
			TOKEN_PRIVILEGES tokenPrivileges = new TOKEN_PRIVILEGES();

			// 要素数
			tokenPrivileges.PrivilegeCount = 1;
			// ローカル固有値(LUID)
			if (!LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, out tokenPrivileges.Luid))
			{
				// 特権が有効になってない
				MutexUtility.CloseHandle(hToken);
				// The token was opened successfully, so it is closed before this early return.
				return (false);
			}
			// 有効化
			tokenPrivileges.Attributes = SE_PRIVILEGE_ENABLED; // 種別 = 有効

			// Passing false for DisableAllPrivileges changes only the single entry in
			// tokenPrivileges; a BufferLength of zero with null PreviousState means the earlier
			// privilege state is not saved.
			bool bRet = AdjustTokenPrivileges(hToken, false, ref tokenPrivileges, 0, IntPtr.Zero, IntPtr.Zero);
			// The token is closed after the adjustment whatever its result, because the privilege
			// change applies to the token itself and not to this handle.
			MutexUtility.CloseHandle(hToken);
			// The result is AdjustTokenPrivileges' own return value.
			return (bRet);
        }
    }
}
