using System;
using System.Runtime.InteropServices;

namespace ApplicationCommon
{
    /// <summary>
    /// Named mutex calls of kernel32, used as a single-instance guard.
    /// GetLastError reports the kernel32 call made just before it on the same thread.
    /// </summary>
    internal class MutexUtility
    {
        //***使用される定数***
        /// <summary>
        /// CreateMutex leaves this error code when the name is already held.
        /// </summary>
        public const uint ERROR_ALREADY_EXISTS = 183;

        //***使用される外部メソッド定義***
        /// <summary>
        /// 名前付きミューテックスの作成
        /// </summary>
        /// <param name="lpMutexAttributes">セキュリティ属性。IntPtr.Zeroで既定値。</param>
        /// <param name="bInitialOwner">作成したスレッドが所有するかどうか。</param>
        /// <param name="lpName">ミューテックスの名前。</param>
        /// <returns>ミューテックスのハンドル。失敗時はIntPtr.Zero。</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);
        /// <summary>
        /// 直前の呼び出しのエラーコード取得
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();
        /// <summary>
        /// ミューテックスの所有権の解放
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool ReleaseMutex(IntPtr hMutex);
        /// <summary>
        /// ハンドルを閉じる
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
