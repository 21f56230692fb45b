/*
 * Holds the process exit codes, configuration key names with their defaults, and the entry point
 * that chooses between the OAuth sign-in form and the upload form by argument count. Most codes
 * put a category in the upper bits and a sub code in the low byte, combined with OR, for example
 * CODE_ERROR_INTERNAL | CODE_SUB_INTERNAL_PARAMETA = 0x01000001. Main shows the chosen form
 * modally, owned by the window passed on the command line when that window still exists, and uses
 * the form's rtn as the exit code.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GDUploadExec;

namespace GDUploadExec
{
    static class GDUploadMain
    {
        public const int CODE_NORMAL = 0x0000_0000;       // 正常
        public const int CODE_CANCEL = 0x0001_0000;       // ユーザの操作によるキャンセル
        public const int CODE_ERROR_LOGIN = 0x0002_0000;  // ログインエラー
        public const int CODE_ERROR_INTERNAL = 0x0100_0000;       // 内部エラー
        public const int CODE_ERROR_MEMORY = 0x0101_0000;       // メモリ不足
        public const int CODE_ERROR_FILE_AUTH = 0x0102_0000;       // ファイルのアクセス権限
        public const int CODE_ERROR_NOFILE = 0x0103_0000;       // 送信対象ファイルなし
        public const int CODE_ERROR_FORCE = 0x0104_0000;       // ユーザの強制終了
        public const int CODE_ERROR_GUESTACCOUNT = 0x0105_0000;       // Guestアカウント
        public const int CODE_ERROR_LOAD_ASSEMBLY = 0x0106_0000;  // アセンブリ読み込みエラー
        public const int CODE_ERROR_CL_REQUEST = 0x0200_0000;  // 要求エラー
        public const int CODE_ERROR_CL_NETWORK = 0x0201_0000;  // 通信エラー
        public const int CODE_ERROR_SV_DISKFULL = 0x0202_0000;  // ディスク容量超過
        public const int CODE_ERROR_SV_SERVICE = 0x0203_01F7;  // サーバの処理エラー
        public const int CODE_ERROR_SV_REQUEST = 0x0210_0000;  // サーバ側データ読み取りエラー
        public const int CODE_SUB_INTERNAL_PARAMETA = 0x01;      // 起動パラメータエラー
        public const int CODE_SUB_INTERNAL_FILELIST = 0x02;      // 処理リストエラー
        public const int CODE_SUB_INTERNAL_ETC = 0xff;      // 上記以外のエラー
        public const string APPLICATIONNAME = "GDUploadExec";
        public const string CONFIG_CHUNKSIZE = "ChunkSize";
        public const string CONFIG_LOGSIZE = "LogSize";
        public const string CONFIG_LOGLEVEL = "LogLevel";
        public const string CONFIG_LOGINTVL = "LogIntvl";
        public const string CONFIG_APIURL = "GoogleApiUrl";
        public const int CHUNKSIZE_DEFAULT = 512;
        public const int CHUNKSIZE_MINIMUM = 256;
        public const int CHUNKSIZE_MAXIMAM = 102400;
        public const int LOGSIZE_DEFAULT = 1000;
        public const int LOGINTVL_DEFAULT = 100;
        public const string LOG_FILE_NAME = "GDUploadExec.log";
        /// <summary>
        /// Two arguments, language and owner handle, select sign-in. Main's args omit the program
        /// path, unlike GetCommandLineArgs in GDOAuth.
        /// </summary>
        const int Auth_args_len = 2;

        /// <summary>
        /// Registry location read by GDOAuth; a LogLevel value of 1 there turns on information
        /// logging.
        /// </summary>
        public const string REG_KEY_LOG_LEVEL = @"Software\TELDANEX\ElriRex Manager";
        public const string REG_NAME_LOG_LEVEL = "LogLevel"; 
        
        [DllImport("User32.dll")]
        private static extern bool IsWindow(IntPtr hwnd);

        //----------------------------------------------------------------------
        // アプリケーションのメイン エントリ ポイントです。
        //----------------------------------------------------------------------
        [STAThread]
        static void Main(String[] args)
        {
            try
            {
                if(args.Length == Auth_args_len)    // GDAuthExecの起動方法が変わったため 
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    GDOAuth GDA = new GDOAuth();
                    GDA.GetCmdLineArgs();
                    // A stored refresh token that still works skips the form entirely. The process
                    // exits with CODE_NORMAL after only marking sign-in finished in shared memory.
                    if (GDA.IsNeedLogin() == false)
                    {
                        Environment.ExitCode = GDA.rtn;
                        GDA.WriteSharedMemoryInfo(null);
                        return;
                    }

                    // Wraps the handle so that a window of another process can own the dialog.
                    // IsWindow rules out a handle whose window has already closed.
                    ModalWindow mw = new ModalWindow();
                    mw.Handle = GDA.ownerHandle;
                    if (mw.Handle == IntPtr.Zero)    // オーナー非表示で起動した場合
                    {
                        GDA.ShowDialog();
                    }
                    else if (IsWindow(mw.Handle))      // オーナー指定でかつオーナーウィンドウが存在したら
                    {
                        GDA.ShowDialog(mw);
                    }
                    else                                    // オーナー指定でかつオーナーウィンドウが存在しない
                    {
                        GDA.ShowDialog();
                    }

                    // 認証画面起動成功でキャンセル押下以外はトークンの取得処理
                    if (GDA.isAuthCancel)
                    {
                        // A refused consent is reported here, owned by the caller's window, and no
                        // tokens are requested.
                        GDA.ShowAuthCancelMessage(mw);
                    }
                    else if(GDA.isApprovalFinish && (GDA.rtn == CODE_NORMAL))
                    {
                        // Tokens are fetched only after the dialog closed with an approval and no
                        // error. QueryToken may replace rtn with an error code.
                        GDA.QueryToken();
                    }

                    Environment.ExitCode = GDA.rtn;
                    // The finish flag is set however sign-in ended, so the other process can see
                    // it is over whatever rtn holds.
                    GDA.WriteSharedMemoryInfo(null);
                }
                else
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    // Any other argument count runs the upload form, shown under the same owner
                    // rules. Its rtn becomes the exit code.
                    GDUploadExec GDP = new GDUploadExec();
                    GDP.GetCmdLineArgs();

                    ModalWindow mw = new ModalWindow();
                    mw.Handle = GDP.ownerHandle;
                    if (mw.Handle == IntPtr.Zero)    // オーナー非表示で起動した場合
                    {
                        GDP.ShowDialog();
                    }
                    else if (IsWindow(mw.Handle))      // オーナー指定でかつオーナーウィンドウが存在したら
                    {
                        GDP.ShowDialog(mw);
                    }
                    else                                    // オーナー指定でかつオーナーウィンドウが存在しない
                    {
                        GDP.ShowDialog();
                    }
                    Environment.ExitCode = GDP.rtn;
                }
            }
            catch
            {
                // Any exception that reaches here exits with 0x010000FF.
                Environment.ExitCode = CODE_ERROR_INTERNAL | CODE_SUB_INTERNAL_ETC;
            }
            // Also ends an upload worker still waiting on the closed dialog. Windows does that
            // when Main returns; Mono waits for it.
            Environment.Exit(Environment.ExitCode);
        }
    }
}
