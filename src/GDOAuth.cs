/*
 * Runs the Google OAuth sign-in for Drive access in an embedded browser and shares the resulting
 * refresh token with another process through a named Windows file mapping. Main first calls
 * GetCmdLineArgs and IsNeedLogin, which reads a stored refresh token from the mapping and tries to
 * trade it for an access token. If that fails, the form is shown. Load navigates to the consent
 * page, the title handler takes the authorization code from the approval page and closes the form,
 * and FormClosing turns the last page and close reason into rtn. QueryToken then exchanges the
 * code and writes the refresh token back, and WriteSharedMemoryInfo(null) marks sign-in as
 * finished.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using GDUploadExec;


namespace GDUploadExec
{
    /// <summary>
    /// Wraps a bare window handle, such as one passed on the command line from another process, so
    /// it can be given to ShowDialog and MessageBox.Show as an owner.
    /// </summary>
    public class ModalWindow : IWin32Window
    {
        public IntPtr Handle { get; set; }
        public ModalWindow()
        {
        }
    }

    public class GDOAuth : Form
    {
        /// <summary>
        /// Fallback language suffix. SetMultilingualResource forces langstr to it when the argument
        /// is missing or has the wrong length.
        /// </summary>
        private const string LANG_ENG = "0409";
        /// <summary>
        /// Prefixes of appSettings keys, to which the language suffix is appended. For example,
        /// ID_00_ with 0409 looks up ID_00_0409 for the window title, ID_80_ and ID_81_ give the
        /// button texts, and ID_Msg00_ and ID_Msg01_ give the cancel message.
        /// </summary>
        private const string ID_00_ = "ID_00_";
        private const string ID_Msg00_ = "ID_Msg00_";
        private const string ID_Msg01_ = "ID_Msg01_";
        private const string ID_80_ = "ID_80_";
        private const string ID_81_ = "ID_81_";


        /// <summary>
        /// Client credentials. Both token requests send the ID and secret, and the consent URL
        /// carries the ID only.
        /// </summary>
        public const string CLIENT_ID = "YOUR_CLIENT_ID.apps.googleusercontent.com";
        public const string CLIENT_SECRET = "YOUR_CLIENT_SECRET";

        /// <summary>
        /// Out-of-band redirect: no callback is served, so the authorization code has to be taken
        /// from the approval page's title.
        /// </summary>
        public const string REDIRECT_URI = "urn:ietf:wg:oauth:2.0:oob";
        public const string SCOPE = "https://www.googleapis.com/auth/drive";
        /// <summary>
        /// These URL prefixes are matched by FormClosing and the browser handlers to tell which
        /// stage of sign-in the browser has reached.
        /// </summary>
        public const string LOGIN_URL = "https://accounts.google.com/ServiceLogin";
        public const string AUTH_URL = "https://accounts.google.com/o/oauth2/auth";
        public const string APPROVAL_URL = "https://accounts.google.com/o/oauth2/approval";
        /// <summary>
        /// Google's API server, from the GoogleApiUrl setting. The token URL and the Drive
        /// service's address are formed from it.
        /// </summary>
        public static readonly string API_URL = ConfigurationManager.AppSettings[GDUploadMain.CONFIG_APIURL] ?? "https://www.googleapis.com";
        public static readonly string TOKEN_URL = API_URL + "/oauth2/v3/token";

        /// <summary>
        /// Same wrapper nested in GDOAuth. Main, outside this class, resolves ModalWindow to the
        /// namespace-level one.
        /// </summary>
        public class ModalWindow : IWin32Window
        {
            public IntPtr Handle { get; set; }
            public ModalWindow()
            {
            }
        }

        /// <summary>
        /// Layout of the shared block seen by both processes. Fields are sequential with no
        /// padding. Structs marshal strings as ANSI by default, so the token takes 1024 bytes (at
        /// most 1023 characters plus the terminator) and the 4-byte BOOL follows, so Marshal.SizeOf
        /// gives 1028.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct S2O_GDINF
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public string szRefreshToken;
            /// <summary>
            /// Set true by WriteSharedMemoryInfo on each call that finds the block already in
            /// place, whatever the sign-in result.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool bSigninFinish;
        };

        /// <summary>
        /// Name both processes use to reach the same mapping. Changing it on one side breaks the
        /// handoff of the token.
        /// </summary>
        private const string STO_CHECK_SIGNIN_GOOGLE_MAPNAME    = "STOCheckSignInGoogleMapObject";
        private const string CLASSNAME                          = "GDOAuth";

        /// <summary>
        /// Win32 section access rights. SECTION_ALL_ACCESS combines to 0x000F001F and is the view
        /// access used in both shared-memory methods.
        /// </summary>
        private const uint STANDARD_RIGHTS_REQUIRED     = 0x000F0000;
        private const uint SECTION_QUERY                = 0x0001;
        private const uint SECTION_MAP_WRITE            = 0x0002;
        private const uint SECTION_MAP_READ             = 0x0004;
        private const uint SECTION_MAP_EXECUTE          = 0x0008;
        private const uint SECTION_EXTEND_SIZE          = 0x0010;
        private const uint SECTION_ALL_ACCESS           = (STANDARD_RIGHTS_REQUIRED | SECTION_QUERY |
                                                       SECTION_MAP_WRITE |
                                                       SECTION_MAP_READ |
                                                       SECTION_MAP_EXECUTE |
                                                       SECTION_EXTEND_SIZE);
        private const uint PAGE_READWRITE               = 0x04;
        /// <summary>
        /// Last-error value after CreateFileMapping when a mapping with this name already existed,
        /// meaning another process created it first.
        /// </summary>
        private const Int32 ERROR_ALREADY_EXISTS        = 183;

        #region field
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.WebBrowser webBrowserAuth;
        private System.Windows.Forms.Button btnBack;
        private System.Windows.Forms.Button btnForward;
        private string langstr;
        private LOG log;
        private int logsize;
        private int loglevel;
        private int logintvl;
        /// <summary>
        /// Authorization code cut from the approval page title and sent by QueryToken.
        /// </summary>
        private string AccessCode;
        /// <summary>
        /// Filled from the token response by QueryToken. refresh_token stays null when the response
        /// has none, which makes WriteSharedMemoryInfo keep the stored token.
        /// </summary>
        private string AccessToken;
        private string refresh_token;
        private string appname;
        /// <summary>
        /// Consent URL built in Load. FormClosing compares the final browser URL against it exactly
        /// to detect a close before any navigation happened.
        /// </summary>
        private string oauthStartUrl;
        #endregion
        
        /// <summary>
        /// Used by ClearCache to set a WinINet option with handle 0, which applies to the whole
        /// process and so to the embedded browser.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool InternetSetOption(int hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Kernel32 calls for the named mapping. Each shared-memory method creates or opens the
        /// mapping, maps a view, then unmaps and closes it within the same call.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateFileMapping(
            UIntPtr hFile,
            IntPtr lpFileMappingAttributes,
            uint flProtect,
            uint dwMaximumSizeHigh,
            uint dwMaximumSizeLow,
            string lpName);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern IntPtr MapViewOfFile(
            IntPtr hFileMappingObject,
            uint dwDesiredAccess,
            uint dwFileOffsetHigh,
            uint dwFileOffsetLow,
            uint dwNumberOfBytesToMap);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
		
		/// <summary>
		/// Disposes the designer components container. The base call disposes the form together
		/// with its child controls.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Lays out the browser over most of the fixed-size window, with Back and Next below it.
		/// Both buttons start disabled and are enabled by the CanGoBack and CanGoForward events
		/// hooked in the constructor.
		/// </summary>
		private void InitializeComponent()
		{
			this.webBrowserAuth = new WebBrowser();
            this.btnBack = new System.Windows.Forms.Button();
            this.btnForward = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// webBrowserAuth
			// 
			this.webBrowserAuth.Location = new System.Drawing.Point(0, 0);
			this.webBrowserAuth.Margin = new System.Windows.Forms.Padding( 3, 11, 3, 3 );
			this.webBrowserAuth.MinimumSize = new System.Drawing.Size(20, 22);
			this.webBrowserAuth.Name = "webBrowserAuth";
			this.webBrowserAuth.Size = new System.Drawing.Size(788, 485);
			this.webBrowserAuth.TabIndex = 0;
            this.webBrowserAuth.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.webBrowserAuth_Navigated);
            // 
            // btnBack
            // 
            this.btnBack.Enabled = false;
            this.btnBack.Location = new System.Drawing.Point(587, 491);
            this.btnBack.Name = "btnBack";
            this.btnBack.Size = new System.Drawing.Size(90, 23);
            this.btnBack.TabIndex = 2;
            this.btnBack.Text = "&Back";
            this.btnBack.UseVisualStyleBackColor = true;
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // btnForward
            // 
            this.btnForward.Enabled = false;
            this.btnForward.Location = new System.Drawing.Point(684, 491);
            this.btnForward.Name = "btnForward";
            this.btnForward.Size = new System.Drawing.Size(90, 23);
            this.btnForward.TabIndex = 3;
            this.btnForward.Text = "&Next";
            this.btnForward.UseVisualStyleBackColor = true;
            this.btnForward.Click += new System.EventHandler(this.btnForward_Click);
            // 
            // GDOAuth
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(788, 522);
            this.Controls.Add(this.btnForward);
            this.Controls.Add(this.btnBack);
            this.Controls.Add(this.webBrowserAuth);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = GDOAuth.CLASSNAME;
            this.ShowIcon = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Scan to Google Drive";
            this.Load += new System.EventHandler(this.GDOAuth_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.GDOAuth_FormClosing);
            this.ResumeLayout(false);
        }
		#endregion
        #region property
        /// <summary>
        /// Owner window handle parsed from the command line. It stays IntPtr.Zero when the argument
        /// is absent or not valid hex.
        /// </summary>
        public IntPtr ownerHandle { get; set; }
        /// <summary>
        /// Result code that Main uses as the process exit code. It starts as CODE_NORMAL and is
        /// overwritten by the handlers and by QueryToken.
        /// </summary>
        public int rtn { get; set; }
        /// <summary>
        /// Set only when the approval page title starts with Denied. Main then shows the cancel
        /// message instead of exchanging tokens.
        /// </summary>
        public Boolean isAuthCancel { get; set; }
        /// <summary>
        /// Set once an approval page title has been handled. FormClosing keeps rtn only when this
        /// is true, and Main requires it before calling QueryToken.
        /// </summary>
        public Boolean isApprovalFinish { get; set; }
        #endregion

        //
        // Constractor
        //
        public GDOAuth()
        {
            InitializeComponent();
            this.rtn = GDUploadMain.CODE_NORMAL;
            this.ownerHandle = IntPtr.Zero;
            this.loglevel = LOG.LOG_LEVEL_ERROR;
            this.isAuthCancel = false;
            this.isApprovalFinish = false;
           
            // Settings are loaded before the log exists, so the log?. warnings in LoadAppSettings
            // write nothing and a bad value silently takes its default.
            LoadAppSettings();
            // Reads this assembly's informational version. appname is the application name with
            // that version appended directly, with no separator.
            var ascmVersion = (System.Reflection.AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Reflection.AssemblyInformationalVersionAttribute));
            this.appname = GDUploadMain.APPLICATIONNAME + ascmVersion.InformationalVersion;


            // The log is created with the default size and then resized to the configured value.
            log = new LOG(GDUploadMain.LOG_FILE_NAME, GDUploadMain.APPLICATIONNAME, GDUploadMain.LOGSIZE_DEFAULT);
            log.setSize(this.logsize);

            // A registry value of 1 forces information level regardless of the LogLevel setting.
            // Any other value, or a missing one (read as 0), uses the configured level.
            if (Utility.getLocalRegKeyValueInt(GDUploadMain.REG_KEY_LOG_LEVEL, GDUploadMain.REG_NAME_LOG_LEVEL, 0) == 1)
            {
                this.log.setLevel(LOG.LOG_LEVEL_INFORMATION);
            }
            else
            {
                this.log.setLevel(this.loglevel);
            }
            this.log.setCheckInterval(this.logintvl);
            this.log.writeInformation("START GDOAuth");

            // WebBrowserのイベントハンドラを追加
            webBrowserAuth.CanGoBackChanged += new EventHandler(webBrowserAuth_CanGoBackChanged);
            // These events are wired here rather than in InitializeComponent. The title event is
            // where the authorization result is read.
            webBrowserAuth.CanGoForwardChanged += new EventHandler(webBrowserAuth_CanGoForwardChanged);
            webBrowserAuth.DocumentTitleChanged += new EventHandler(webBrowserAuth_DocumentTitleChanged);
        }

        /// <summary>
        /// 
        /// </summary>
        public void GetCmdLineArgs()
        {
            // GetCommandLineArgs puts the program path at index 0, so index 1 is the language code
            // and index 2 the owner handle in hex. For arguments 0409 1A2B, langstr becomes 0409
            // and ownerHandle becomes 0x1A2B.
            string[] args = System.Environment.GetCommandLineArgs();

            if (args.Length > 1)
            {
                this.langstr = args[1];          // 言語設定取得
            }
            if (args.Length > 2)
            {
                // A handle that is not valid hex is ignored and ownerHandle keeps IntPtr.Zero, so
                // the dialog opens without an owner.
                try
                {
                    int hwnd = Convert.ToInt32(args[2], 16); // オーナーウィンドウハンドル取得
                    this.ownerHandle = (IntPtr)hwnd;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public Boolean IsNeedLogin()
        {
            // Login is needed unless the mapping already holds a refresh token that the token
            // endpoint still accepts. An empty or missing token, or a failed refresh, leaves this
            // true.
            Boolean isNeedLogin = true;
            string refreshToken = ReadSharedMemoryInfo();
            if (String.IsNullOrEmpty(refreshToken) == false)
            {
                try
                {
                    string accessToken = GetAccessToken(refreshToken);
                    if (String.IsNullOrEmpty(accessToken) == false)
                    {
                        isNeedLogin = false;
                    }
                }
                catch (Exception E)
                {
                    // The mapped code is only logged. rtn is left unchanged so the sign-in form
                    // can still run.
                    GDErrorHandling GE = new GDErrorHandling();
                    int temp_code = GE.ErrorHandringforAuth(E, this.log);

                    log.writeError(E.Message);
                    log.writeError("Type = " + E.GetType().ToString());
                    log.writeError("Code = " + temp_code);
                }
            }
            return isNeedLogin;
        }

        /// <summary>
        /// 
        /// </summary>
        public void QueryToken()
        {
            try
            {
                // Posts the authorization code with the client credentials as a form body. The
                // response JSON is read as a flat map of strings.
                HttpWebRequest Req = (HttpWebRequest)WebRequest.Create(GDOAuth.TOKEN_URL);
                Req.Method = "POST";
                Req.ContentType = "application/x-www-form-urlencoded";

                String reqString = String.Format("code={0}&grant_type=authorization_code&redirect_uri={1}&client_id={2}&client_secret={3}",
                                                    this.AccessCode, GDOAuth.REDIRECT_URI, GDOAuth.CLIENT_ID, GDOAuth.CLIENT_SECRET);
                byte[] reqByte = System.Text.Encoding.UTF8.GetBytes(reqString);
                Req.ContentLength = reqByte.Length;
                Req.ServicePoint.Expect100Continue = false;       // Expectヘッダを送信しない（POSTができない対策）
                using (Stream reqST = Req.GetRequestStream())
                {
                    reqST.Write(reqByte, 0, reqByte.Length);
                }
                String resString = String.Empty;
                using (HttpWebResponse Res = (HttpWebResponse)Req.GetResponse())
                using (Stream resST = Res.GetResponseStream())
                using (StreamReader SR = new System.IO.StreamReader(resST, System.Text.Encoding.UTF8))
                {
                    resString = SR.ReadToEnd();
                }
                // Keys absent from the response leave the matching fields unchanged.
                Dictionary<String, String> tokenJson = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<String, String>>(resString);
                if (tokenJson.ContainsKey("access_token"))
                {
                    this.AccessToken = tokenJson["access_token"];
                }

                if (tokenJson.ContainsKey("refresh_token"))
                {
                    this.refresh_token = tokenJson["refresh_token"];
                }

                // Written even when no refresh_token came back. A null field makes
                // WriteSharedMemoryInfo keep the stored token and only set the finish flag.
                WriteSharedMemoryInfo(this.refresh_token);
            }
            catch (Exception E)
            {
                // Any failure is turned into rtn by the error handler, including an HTTP error
                // status, which GetResponse throws as a WebException. Main then exits with that
                // code.
                GDErrorHandling GEH = new GDErrorHandling();
                this.rtn = GEH.ErrorHandringforAuth(E, this.log);

                log.writeError(E.Message);
                log.writeError("Type = " + E.GetType().ToString());
                log.writeError("Code = " + rtn);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="refreshToken"></param>
        /// <returns></returns>
        private String GetAccessToken(String refreshToken)
        {
            try
            {
                // Returns empty without calling the endpoint when there is nothing to refresh.
                if (String.IsNullOrEmpty(refreshToken))
                {
                    return "";
                }
                // Refresh-token grant: the same request shape as QueryToken, but with
                // grant_type=refresh_token and no redirect URI.
                HttpWebRequest Req = (HttpWebRequest)WebRequest.Create(TOKEN_URL);
                Req.Method = "POST";
                Req.ContentType = "application/x-www-form-urlencoded";

                String reqString = String.Format("refresh_token={0}&grant_type=refresh_token&client_id={1}&client_secret={2}",
                                                    refreshToken, GDOAuth.CLIENT_ID, GDOAuth.CLIENT_SECRET);
                byte[] reqByte = System.Text.Encoding.UTF8.GetBytes(reqString);
                Req.ContentLength = reqByte.Length;
                Req.ServicePoint.Expect100Continue = false;       // Expectヘッダを送信しない（POSTができない対策）
                using (Stream reqST = Req.GetRequestStream())
                {
                    reqST.Write(reqByte, 0, reqByte.Length);
                }
                String resString = String.Empty;
                using (HttpWebResponse Res = (HttpWebResponse)Req.GetResponse())
                using (Stream resST = Res.GetResponseStream())
                using (StreamReader SR = new System.IO.StreamReader(resST, System.Text.Encoding.UTF8))
                {
                    resString = SR.ReadToEnd();
                }
                Dictionary<String, String> tokenJson = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<String, String>>(resString);
                // An empty return means no access token, which IsNeedLogin treats as needing
                // login.
                if (tokenJson.ContainsKey("access_token"))
                {
                    return tokenJson["access_token"];
                }
                return "";
            }
            catch (Exception E)
            {
                // Errors are logged and swallowed, so callers see an empty string rather than an
                // exception.
                GDErrorHandling GEH = new GDErrorHandling();
                int temp_code = GEH.ErrorHandringforAuth(E, this.log);

                log.writeError(E.Message);
                log.writeError("Type = " + E.GetType().ToString());
                log.writeError("Code = " + temp_code);
            }
            return "";
        }

        /// <summary>
        /// 
        /// </summary>
        private void SetMultilingualResource()
        {
            // Only the length is checked against "0409". "en" falls back to English, and so does
            // a null langstr, left when no argument was given.
            if (this.langstr == null || this.langstr.Length != LANG_ENG.Length)
            {
                this.langstr = LANG_ENG;
                this.log.writeWarning("Langstr is unexpected value");
            }
            // Each text is replaced only when its key exists, so missing keys keep the designer
            // texts.
            NameValueCollection settings = ConfigurationManager.AppSettings;

            if (settings[ID_00_ + this.langstr] != null)
            {
                this.Text = settings[ID_00_ + this.langstr];
            }
            if (settings[ID_80_ + this.langstr] != null)
            {
                btnBack.Text = settings[ID_80_ + this.langstr];
            }
            if (settings[ID_81_ + this.langstr] != null)
            {
                btnForward.Text = settings[ID_81_ + this.langstr];
            }
        }
		
		private void GDOAuth_Load( object sender, EventArgs e )
		{
            try
            {
                // Localization runs first so the title and buttons are set before the page loads.
                SetMultilingualResource();
                
                // The cookie option is set before the first navigation so that it applies to the
                // sign-in session.
                ClearCache();
                // access_type=offline asks for a refresh token alongside the access token, and
                // that refresh token is what gets stored for later runs. approval_prompt=auto lets
                // consent be skipped when it was already granted.
                oauthStartUrl = String.Format("{0}?client_id={1}&response_type=code&scope={2}&redirect_uri={3}&approval_prompt=auto&access_type=offline",
                                                                             AUTH_URL, CLIENT_ID, SCOPE, REDIRECT_URI);
                webBrowserAuth.Navigate(new Uri(oauthStartUrl));
            }
            catch (Exception E)
            {
                log.writeError(E.Message);
                log.writeError("Type = " + E.GetType().ToString());
                
                // Any setup failure marks the result as internal error, 0x0100_0000 | 0xff =
                // 0x010000FF. The form itself stays open.
                this.rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_ETC;
            }
        }
		
		/// <summary>
		/// Reads LogSize, LogLevel and LogIntvl from appSettings. Int32.Parse throws on a missing
		/// key (null) or a non-number, and each catch supplies the default: 1000, LOG_LEVEL_ERROR
		/// and 100.
		/// </summary>
		private void LoadAppSettings()
		{
			NameValueCollection settings = ConfigurationManager.AppSettings;

			try
			{
				this.logsize = Int32.Parse(settings["LogSize"]);
			}
			catch
			{
				this.logsize = GDUploadMain.LOGSIZE_DEFAULT;
				this.log?.writeWarning("can not get logsize");
			}

			try
			{
				this.loglevel = Int32.Parse(settings["LogLevel"]);
			}
			catch
			{
				this.loglevel = LOG.LOG_LEVEL_ERROR;
				this.log?.writeWarning("can not get loglevel");
			}

			try
			{
				this.logintvl = Int32.Parse(settings["LogIntvl"]);
			}
			catch
			{
				this.logintvl = GDUploadMain.LOGINTVL_DEFAULT;
				this.log?.writeWarning("can not get logintvl");
			}
		}

        /// <summary>
        /// Only pages under the approval URL are examined; other title changes are ignored.
        /// </summary>
        private void webBrowserAuth_DocumentTitleChanged(object sender, EventArgs e)
        {
            try
            {
                String url = webBrowserAuth.Url.ToString();
                if ((url != null) && (url.StartsWith(GDOAuth.APPROVAL_URL)))
                {
                    String title = webBrowserAuth.Document.Title;

                    // GDや、ServiceLoginのURL対策
                    int index = -1;
                    if (String.IsNullOrEmpty(title) == false)
                    {
                        index = title.IndexOf("code=");
                    }
                    if (index != -1)
                    {
                        // Everything after code= is the authorization code. For example, a title
                        // of Success code=abc gives abc.
                        AccessCode = title.Substring(index + "code=".Length);
                    }
                    else if (title.StartsWith("Denied"))  //認証拒否
                    {
                        // A title starting with Denied means the user refused consent.
                        isAuthCancel = true;
                        rtn = GDUploadMain.CODE_CANCEL;
                    }
                    else
                    {
                        // Any other approval-page title is treated as a network error.
                        rtn = GDUploadMain.CODE_ERROR_CL_NETWORK;
                    }

                    // Set in all three cases so FormClosing leaves rtn as decided here. Close then
                    // runs that handler.
                    isApprovalFinish = true;
                    Close();
                }
            }
            catch (Exception E)
            {
                this.log.writeError(E.Message);
                this.log.writeError("Type = " + E.GetType().ToString());

                this.rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_ETC;
            }
        }

        private void webBrowserAuth_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            try
            {
                String url = e.Url.ToString();
                if (url.StartsWith(GDOAuth.APPROVAL_URL))   // Approvalページの場合はブラウザを隠す
                {
                    // Hiding the browser keeps the approval page, whose title carries the code,
                    // out of view while the form closes.
                    this.webBrowserAuth.Visible = false;
                }
            }
            catch (Exception E)
            {
                this.log.writeError(E.Message);
                this.log.writeError("Type = " + E.GetType().ToString());
            }
        }

        /// <summary>
        /// Back and Next follow the browser's history state, so each is enabled only when
        /// navigation in that direction is possible.
        /// </summary>
        private void webBrowserAuth_CanGoBackChanged(object sender, EventArgs e)
        {
            btnBack.Enabled = this.webBrowserAuth.CanGoBack;
        }

        private void webBrowserAuth_CanGoForwardChanged(object sender, EventArgs e)
        {
            btnForward.Enabled = this.webBrowserAuth.CanGoForward;
        }

        private void btnBack_Click(object sender, EventArgs e)
        {
            if (this.webBrowserAuth.CanGoBack)
            {
                this.webBrowserAuth.GoBack();
            }
        }

        private void btnForward_Click(object sender, EventArgs e)
        {
            if (this.webBrowserAuth.CanGoForward)
            {
                this.webBrowserAuth.GoForward();
            }
        }

        private void GDOAuth_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // rtn is decided by where the browser ended. No URL, the start URL, the login page
                // or the consent page all mean the user closed the form before approving.
                Uri temp_uri = this.webBrowserAuth.Url;
                if (temp_uri == null)
                {
                    this.rtn = GDUploadMain.CODE_CANCEL;
                }
                else if (temp_uri.ToString().Equals(this.oauthStartUrl))
                {
                    this.rtn = GDUploadMain.CODE_CANCEL;
                }
                else if (temp_uri.ToString().StartsWith(GDOAuth.LOGIN_URL))
                {
                    this.rtn = GDUploadMain.CODE_CANCEL;
                }
                else if (temp_uri.ToString().StartsWith(GDOAuth.AUTH_URL))
                {
                    // Only a close on the consent page shows the cancel message here, and it is
                    // shown without an owner window.
                    this.rtn = GDUploadMain.CODE_CANCEL;

                    //認証画面中のキャンセルはこの場所
                    ShowAuthCancelMessage(null);
                }
                else
                {
                    // On any other page, closing counts as cancel unless the approval title was
                    // handled. For example, after a code was read, rtn stays CODE_NORMAL.
                    if (!isApprovalFinish)
                    {
                        this.rtn = GDUploadMain.CODE_CANCEL;
                    }

                    // Forced close reasons override whatever rtn was, including a finished
                    // approval.
                    if(e.CloseReason == CloseReason.TaskManagerClosing)
                    {
                        this.rtn = GDUploadMain.CODE_ERROR_FORCE;
                        this.log.writeError("Task Manager is going to terminate an application.");
                    }
                    else if(e.CloseReason == CloseReason.WindowsShutDown)
                    {
                        this.rtn = GDUploadMain.CODE_ERROR_FORCE;
                        this.log.writeError("Windows is going to do Shutdown.");
                    }
                    else if (e.CloseReason == CloseReason.FormOwnerClosing)
                    {
                        this.rtn = GDUploadMain.CODE_ERROR_FORCE;
                        this.log.writeError("Closed by Form Owner closing.");
                    }
                }
                // Logs rtn as 8 hex digits, for example 0x00010000 for a cancel.
                this.log.writeInformation("END   GDOAuth 0x" + this.rtn.ToString("X8"));
            }
            catch(Exception e2)
            {
                log.writeError(e2.Message);
                log.writeError("Type = " + e2.GetType().ToString());

                this.rtn = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_ETC;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void ClearCache()
        {
            const int INTERNET_SUPPRESS_COOKIE_PERSIST = 3;      // Cookieを永続化しない設定指定

            int st = INTERNET_SUPPRESS_COOKIE_PERSIST;
            unsafe
            {
                int* lpOptionBuf = &st;
                // Passes the 4-byte int by pointer, because the option call takes a buffer address
                // and its length.
                InternetSetOption(0, 81, new IntPtr(lpOptionBuf), 4);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private String ReadSharedMemoryInfo()
        {
            // Stays null unless the mapping already existed. When this call creates the mapping,
            // the method returns null and IsNeedLogin asks for sign-in.
            String refreshToken = null;

            // 共有メモリの構造体のサイズを取得
            UInt32 sharedMemSize = (UInt32)Marshal.SizeOf(default(S2O_GDINF));
            // Creates or opens the named mapping, sized to one S2O_GDINF.
            IntPtr file = CreateFileMapping(
                            new UIntPtr(UInt32.MaxValue),
                            IntPtr.Zero,
                            PAGE_READWRITE,
                            0,
                            sharedMemSize,
                            GDOAuth.STO_CHECK_SIGNIN_GOOGLE_MAPNAME);

            // The last error is read right after CreateFileMapping, before another call can
            // overwrite it, to tell whether the mapping already existed.
            int errorCode = Marshal.GetLastWin32Error();

            // 共有メモリのマップ作成
            IntPtr access = MapViewOfFile(file, GDOAuth.SECTION_ALL_ACCESS, 0, 0, 0);

            // すでに共有メモリが作成されているファイルを開く
            if (errorCode == GDOAuth.ERROR_ALREADY_EXISTS)
            {
                // メモリ内容をコピーして取得
                GDOAuth.S2O_GDINF SharedMem = (GDOAuth.S2O_GDINF)Marshal.PtrToStructure(access, typeof(GDOAuth.S2O_GDINF));
                refreshToken = SharedMem.szRefreshToken;
            }

            // The view and handle are released before returning. The token has already been copied
            // into a managed string.
            if (file != IntPtr.Zero)
            {
                if (access != IntPtr.Zero)
                {
                    UnmapViewOfFile(access);
                }
                CloseHandle(file);
                file = IntPtr.Zero;
            }

            return refreshToken;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="refreshToken"></param>
        public void WriteSharedMemoryInfo(String refreshToken)
        {
            // 共有メモリの構造体のサイズを取得
            UInt32 sharedMemSize = (UInt32)Marshal.SizeOf(default(S2O_GDINF));
            IntPtr file = CreateFileMapping(
                            new UIntPtr(UInt32.MaxValue),
                            IntPtr.Zero,
                            GDOAuth.PAGE_READWRITE,
                            0,
                            sharedMemSize,
                            GDOAuth.STO_CHECK_SIGNIN_GOOGLE_MAPNAME);

            int errorCode = Marshal.GetLastWin32Error();

            // 共有メモリのマップ作成
            IntPtr access = MapViewOfFile(file, GDOAuth.SECTION_ALL_ACCESS, 0, 0, 0);

            // すでに共有メモリが作成されているファイルを開く
            if (errorCode == GDOAuth.ERROR_ALREADY_EXISTS)
            {
                // メモリ内容をコピーして取得
                GDOAuth.S2O_GDINF SharedMem = (GDOAuth.S2O_GDINF)Marshal.PtrToStructure(access, typeof(GDOAuth.S2O_GDINF));

                // A null argument keeps the token already stored, so Main's calls with null only
                // set the finish flag.
                if (refreshToken != null)
                {
                    SharedMem.szRefreshToken = refreshToken;
                }
                
                SharedMem.bSigninFinish = true;
				
                // The edited copy is written back over the view, where the other process can read
                // it.
                Marshal.StructureToPtr(SharedMem, access, true);
            }

            // Closing this process's handle does not remove the block while another process still
            // holds a handle to it.
            if (file != IntPtr.Zero)
            {
                if (access != IntPtr.Zero)
                {
                    UnmapViewOfFile(access);
                }
                CloseHandle(file);
                file = IntPtr.Zero;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public void ShowAuthCancelMessage(IWin32Window owner)
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            // The message is shown only when both parts exist for the current language. ID_Msg00_
            // is a format string that receives the window title as {0}, and it is followed by a
            // newline and ID_Msg01_.
            if ((settings[GDOAuth.ID_Msg00_ + this.langstr] != null) && (settings[GDOAuth.ID_Msg01_ + this.langstr] != null))
            {
                String message = String.Format(settings[GDOAuth.ID_Msg00_ + this.langstr], this.Text);
                message += "\n";
                message += settings[GDOAuth.ID_Msg01_ + this.langstr];
                // With no owner the box is shown unowned, which is how FormClosing calls it.
                if (owner != null)
                {
                    MessageBox.Show(owner, message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    MessageBox.Show(message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }
}
