/*
 * Gives the process an explicit taskbar application identity before any window exists, then hands
 * control to StarterMain, which decides what to launch. On Windows 7 and later (version 6.1 and
 * up), SetUserModelID first asks the shell for an ID already assigned to the process and sets a
 * fixed default only when none came back; on older versions it does nothing and returns an empty
 * string.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TormeTor
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Runs first so the identity is in place before any UI is created.
            UserModelID.SetUserModelID();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            StarterMain main = new StarterMain();
            main.Main();
        }
    }

    static class UserModelID
    {
        /// <summary>
        /// ApplicationUserModelIDを設定します。
        /// </summary>
        /// <param name="AppID">ApplicationUserModelID</param>
        [DllImport("shell32.dll", SetLastError = true)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string AppID);

        /// <summary>
        /// ApplicationUserModelIDを取得します。
        /// </summary>
        /// <param name="ptrAppID">ApplicationUserModelID</param>
        [DllImport("shell32.dll")]
        public static extern int GetCurrentProcessExplicitAppUserModelID(out IntPtr ptrAppID);

        /// <summary>
        /// ApplicationUserModelIDを設定します。
        /// Windows7未満の場合は設定しません。
        /// </summary>
        /// <returns>設定した文字列</returns>
        public static string SetUserModelID()
        {
            Version WinVersion = Environment.OSVersion.Version;
            string UserModelID = "";

            //Win7以上であれば、ApplicationUserModelIDを取得する
            if (WinVersion >= new Version(6, 1))
            {
                //ApplicationUserModelIDを取得
                IntPtr ptrAppID;
                // Any nonzero result leaves UserModelID empty, which selects the default below.
                int ret = GetCurrentProcessExplicitAppUserModelID(out ptrAppID);
                if (ret == 0)
                {
                    //正しく取得できたら変換
                    UserModelID = Marshal.PtrToStringUni(ptrAppID);
                    // The shell allocates the returned string with COM memory, so it is released
                    // here after being copied into a managed string.
                    Marshal.FreeCoTaskMem(ptrAppID);
                }
                //ApplicationUserModelIDが取得できていなければデフォルトを設定
                if (UserModelID == "")
                {
                    UserModelID = "welrira.callshopmanager.mainwin";
                    // The setter's result is ignored, so the default is returned even if setting
                    // it failed.
                    SetCurrentProcessExplicitAppUserModelID(UserModelID);
                }
            }

            return UserModelID;
        }
    }
}
