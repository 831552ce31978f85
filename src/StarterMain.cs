/*
 * Launches the program named in an XML settings file in the current directory, after handling
 * running copies of a previous program and applying a pending update file. Main turns the /restart
 * and /close switches into flags and reads startexe and prevexe from the XML. If the file is
 * missing, unreadable or lacks these elements, the constructor defaults stay in place. It then
 * calls FindAndKillProcesses, which sets the shared processRunning flag. That flag decides whether
 * a restart stops early and whether the update file may replace the executable before it is
 * started with "/main".
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Windows.Forms;

namespace TormeTor
{
    // rcsmvers.xmlの"startexe"でアプリケーションを起動するスタータークラス。
    class StarterMain
    {
        const string xmlVersionFile = "rcsmvers.xml"; // 起動に使用するファイル等が書かれたxmlのファイル名

        public string ExeName { get; set; } // 起動するexeファイル名を指定。カレントフォルダにあることが前提。
        /// <summary>
        /// Matched as a prefix of process names, which carry no ".exe" extension.
        /// </summary>
        string previousExeName { get; set; } // 終了させるexeファイル名。

        /// <summary>
        /// Only /restart sets this, and it also sets doClose, so a restart always closes running
        /// copies first.
        /// </summary>
        bool doRestart;
        bool doClose;
        /// <summary>
        /// Written by FindAndKillProcesses and read by Main only after that call.
        /// </summary>
        bool processRunning;

        // ExeName の初期化
        public StarterMain()
        {
            ExeName = "rcsm.exe";
            previousExeName = "rcsm";
        }

        public void Main()
        {
            bool result;
            XmlDocument xdoc;
            XmlNode rootnode;
            XmlNode exenode;
            XmlNode prevexenode;
            string updatename;
            string exepathname;
            FileVersionInfo exeinfo;
            int oldversion;
            string oldpathname;
            Process process;

            // コマンド引数の確認
            string[] args = Environment.GetCommandLineArgs();
            // The first argument is this program's own path, which matches neither switch;
            // matching ignores case.
            foreach (string arg in args)
            {
                switch(arg.ToLower())
                {
                    case "/restart":
                        doClose = true;
                        doRestart = true;
                        break;

                    case "/close":
                        doClose = true;
                        break;
                }
            }

            string currdir = Directory.GetCurrentDirectory();

            // 設定ファイルから実際に起動するファイルを調べる
            string xmlpathname = Path.Combine(currdir, xmlVersionFile);
            // Runs once; each break leaves the remaining settings at their defaults.
            do {
                if ( ! File.Exists(xmlpathname) ) { break; }

                xdoc = new XmlDocument();
                try
                {
                    xdoc.Load(xmlpathname);
                    result = true;
                }
                catch
                {
                    result = false;
                }

                if (result == false) { break; }

                // startexe 要素を取り出す
                rootnode = xdoc.DocumentElement;
                exenode = rootnode.SelectSingleNode("startexe");
                if (exenode != null)
                {
                    // 実行ファイルが指定されている
                    ExeName = exenode.InnerText.Trim().Replace('/', '\\');
                }

                prevexenode = rootnode.SelectSingleNode("prevexe");
                if (prevexenode != null)
                {
                    previousExeName = prevexenode.InnerText.Trim();
                }

            } while(false);

            // 既存プロセスが存在するかを調査しつつ、終了
            FindAndKillProcesses();

            // restartするなら、このまま終了する
            if (doRestart && processRunning) { return; }


            // 自動更新ファイルを調べる
            updatename = Path.Combine(currdir, "rcsm.exe.update");

            // 起動するexeファイルの存在を確認
            bool checkVersion = false;
            exepathname = Path.Combine(currdir, ExeName);

            // checkVersion is never set to true, so the body runs once.
            do
            {
                // 自動更新ファイルが存在して、既存プロセスがなければ処理する
                if (processRunning == false && File.Exists(updatename) == true)
                {
                    // The old executable is kept only when the target is rcsm.exe itself. With a
                    // FilePrivatePart of 12 it becomes rcsm_12.exe, and an existing file of that
                    // name is deleted first. A failure is swallowed, and the copy below then
                    // overwrites the original.
                    if (exepathname.EndsWith(@"\rcsm.exe") && File.Exists(exepathname) == true)
                    {
                        //rcsmという名前で起動するファイルをバージョン番号付きに名称変更しておく
                        try
                        {
                            exeinfo = FileVersionInfo.GetVersionInfo(exepathname);
                            oldversion = exeinfo.FilePrivatePart;
                            oldpathname = Path.Combine(Path.GetDirectoryName(exepathname), "rcsm_" + oldversion + ".exe");
                            if (File.Exists(oldpathname)) { File.Delete(oldpathname); }
                            File.Move(exepathname, oldpathname);
                        }
                        catch { }
                    }

                    // 更新ファイルから雛形のファイルを作る
                    try
                    {
                        File.Copy(updatename, exepathname, true);
                        // The update file is deleted only when the copy succeeded; otherwise it
                        // stays for a later run.
                        File.Delete(updatename);
                    }
                    catch { }
                }

                // Nothing is launched when the target is absent.
                if (File.Exists(exepathname) == false) { break; }

                // 起動対象ファイルを起動する
                process = new Process();
                process.StartInfo.FileName = exepathname;
                process.StartInfo.WorkingDirectory = currdir;
                process.StartInfo.Arguments = "/main";
                try
                {
                    // Main does not wait for the started process and returns right after.
                    process.Start();
                }
                catch (Exception ex)
                {
                    // A target that can't be started is reported to the user.
                    MessageBox.Show(ex.Message, exepathname, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

            } while (checkVersion);
        }

        // 既存プロセスを全部検索して、終了
        bool FindAndKillProcesses()
        {
            Process[] plist = Process.GetProcesses();
            bool retryChk = true; // 同名プロセスがなくなっていれば true
            // Stays false when no process name matches.
            processRunning = false; // 同名プロセスあればtrue

            foreach (Process process in plist)
            {
                try
                {
                    // デバッガ時は ".~CSMWin.exe vshost32.exe" も該当するので、頭文字で比較する
                    if (process.ProcessName.StartsWith(previousExeName))
                    {
                        // 同名プロセスが起動している
                        retryChk = false;
                        if (doClose)
                        {
                            process.CloseMainWindow();
                            // Waits up to a minute for the process to exit after its window is
                            // asked to close.
                            retryChk = process.WaitForExit(60 * 1000);

                            // 指定時間を超過してもプロセスが終了しない場合は強制終了
                            if (retryChk == false)
                            {
                                process.Refresh();
                                process.Kill();
                            }
                        }
                        process.Close();
                        // Both flags are overwritten for each match, so the last matching process
                        // decides them. A process that had to be killed leaves retryChk false, so
                        // it still counts as running, and /restart then returns without launching.
                        processRunning = !retryChk;
                    }
                }
                catch { }
            }
            // True when nothing matched or the last match exited within the timeout.
            return retryChk;
        }
    }
}
