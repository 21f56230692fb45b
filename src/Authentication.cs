/*
 * Checks a username and password from the command line by signing in to the Google Documents
 * service and running one document list query, then stores the outcome as an exit code in rtn. The
 * constructor reads the log settings from the app config, builds the log and chooses its level.
 * GetCmdLineArgs must run before exec, because exec uses the credential fields it fills.
 * Exception-to-code mapping is handed to GDErrorHandling.
 */
using System;
using System.Windows.Forms;
using System.Configuration;
using System.Collections.Specialized;

namespace GDUploadExec
{
    class Authentication
    {
        /// <summary>実行結果。OnFinish()の戻り値になる</summary>
        public Int32 rtn { get; set; }

        private const string CLASSNAME = "Authentication";

        private string username;
        private string password;

        /// <summary>ログサイズ上限</summary>
        private int logsize;
        /// <summary>ログレベル</summary>
        private int loglevel;
        /// <summary>ログ出力間隔</summary>
        private int logintvl;

        private string appname;

        private LOG log;

        // コンストラクタ
        public Authentication()
        {
            this.rtn = 0;
            this.username = null;
            this.password = null;

            this.loglevel = 1; // 出力レベルは「INFO」を仮設定

            // 設定ファイル(GDUploadExec.exe.config)読み込み＆ログオブジェクトの生成
            this.LoadAppSettings();

            //バージョン情報
            System.Reflection.AssemblyInformationalVersionAttribute ver = (System.Reflection.AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Reflection.AssemblyInformationalVersionAttribute));
            // The informational version is appended with no separator, and the result is passed to
            // the documents service as its application name.
            this.appname = "GDUploadExec" + ver.InformationalVersion;

            // ログ設定と最初の出力
            this.log = new LOG("GDUploadExec.log", "GDUploadExec", this.logsize);       // ログファイル名は実行モジュール名から名づける

            // ScanSnap Managerから多段階ログ設定を受ける
            if (Utility.getLocalRegKeyValueInt("Software\\TELDANEX\\ScanSnap Manager", "LogLevel", 0) == 1)
            {
                // A registry LogLevel of 1 forces level 3 over the configured level. A missing
                // value reads as the default 0, so the config level applies.
                this.log.setLevel(3);
            }
            else
            {
                this.log.setLevel(this.loglevel);
            }

            this.log.setCheckInterval(this.logintvl);
            this.log.writeInformation("START Authentication");
        }

        public void GetCmdLineArgs()
        {
            // パラメータ少ない場合はエラー
            string[] cmds = Environment.GetCommandLineArgs();

            // cmds[0] is the program path, so the username is the first real argument and the
            // password the second.
            if (cmds.Length > 1)
            {
                this.username = cmds[1];
            }
            if (cmds.Length > 2)
            {
                this.password = cmds[2];
            }
            // A missing argument leaves its field null, which gives rtn 0x01000001. An
            // empty-string argument is not null and passes this check.
            if (this.username == null || this.password == null)
            {
                this.log.writeError("username or password is null");
                this.rtn = 0x01000001;
                return;
            }

            this.rtn = (int)ExitCode.SUCCESS;
            return;
        }

        /// <summary>
        /// 設定ファイル(GDUploadExec.exe.config)読み込み
        /// </summary>
        private void LoadAppSettings()
        {
            NameValueCollection appSettings = ConfigurationManager.AppSettings;

            try
            {
                // int.Parse throws on a missing key (null) or on non-numeric text, and each
                // setting falls back on its own. For example, LogSize "abc" gives 1000 while a
                // valid LogLevel is still read.
                this.logsize = int.Parse(appSettings["LogSize"]);
            }
            catch
            {
                this.logsize = 1000;    // 仮設定
            }

            try
            {
                this.loglevel = int.Parse(appSettings["LogLevel"]);
            }
            catch
            {
                this.loglevel = 1;    // 仮設定
            }

            try
            {
                this.logintvl = int.Parse(appSettings["LogIntvl"]);
            }
            catch
            {
                this.logintvl = 100;    // 仮設定
            }
        }

        public void exec()
        {
            try
            {
                Google.GData.Documents.DocumentsService service =
                    new Google.GData.Documents.DocumentsService(this.appname);

                ((Google.GData.Client.GDataRequestFactory)service.RequestFactory).KeepAlive = false;		// 長時間接続するとタイムアウトになるようなので、接続は一回に限る
                service.setUserCredentials(this.username, this.password);
                ((Google.GData.Client.GDataRequestFactory)service.RequestFactory).UseSSL = true;
                Google.GData.Documents.DocumentsListQuery query =
                    new Google.GData.Documents.DocumentsListQuery();

                // The sign-in happens when this query is sent; its result is discarded because
                // only whether it throws matters.
                service.Query(query);

            }
            catch (Exception e)
            {
                GDErrorHandling errorHandling = new GDErrorHandling();
                // Any exception in the try block is mapped to an exit code. The end line logs
                // failures as eight hex digits, while success is logged in decimal.
                this.rtn = errorHandling.ErrorHandringforAuth(e, this.log);
                this.log.writeInformation("END   Authentication 0x" + this.rtn.ToString("X8"));
                return;
            }

            this.rtn = (int)ExitCode.SUCCESS;
            this.log.writeInformation("END   Authentication " + this.rtn);
        }
    }
}
