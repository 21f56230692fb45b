/*
 * Writes levelled, timestamped log lines through a TraceSource to a file in the temp folder, and
 * renames that file to a ".bak" copy once it reaches a size limit. The constructor sets up the
 * file listener and the size limit. setLevel changes which events the switch lets through. Each
 * write method first calls checkLog, then formats and emits its line under a shared lock. A
 * running counter serves as the event id and also sets how often the file size is checked. Any
 * failure during setup or writing sets a flag that quietly turns the logger off.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace GDUploadExec
{
	class LOG{
		// トレースレベル ERROR
		public const int LOG_LEVEL_ERROR = 1;
		// トレースレベル WORNING
		public const int LOG_LEVEL_WORNING = 2;
		// トレースレベル INFORMATION
		public const int LOG_LEVEL_INFORMATION = 3;
		// トレースレベル TRACE
		public const int LOG_LEVEL_TRACE = 4;
		// TraceSourceのリスナの名前
		private const string TRACE_NAME = "LogFile";
		// 既定のリスナを指定する場合に使用する名前
		private const string DEFAULT_LISTENER = "Default";
		private const string CHARACTER_TAB = "	";
		private const string CHARACTER_PERIOD = ".";
		private const string MILLI_FORMAT = "000";
		private const int KiloByte = 1024;
		// 既定のログチェック間隔
		private const int IntervalDefault = 100;
		// 既定の最大ファイルサイズ1000KB
		private const int MaxSizeKBDefault = 1000;
		private const int Zero = 0;
		// ログカウンタの初期値（=最初のログの行番号）
		private const int CountFirst = 1;
		private const string Blank4 = "    ";
		private const string Blank6 = "      ";

		// トレースソース
		private static TraceSource appTrace;
		private object thisLock = new Object();
		/// <summary>
		/// Running line number used as the event id; it starts at 1, and its value modulo
		/// checkInterval decides when checkLog reads the file size.
		/// </summary>
		private int count;
		/// <summary>
		/// Once true, every write method and setLevel does nothing for the rest of this object's
		/// life.
		/// </summary>
		private bool logError;
		private string log_path;
		// ログファイルの最大サイズ
		private long fileMaxSize;
		// ログファイルのチェック間隔
		private int checkInterval = IntervalDefault;
		/// <summary>
		/// Last value passed to setLevel; each write method compares it with its own level to
		/// decide whether to advance count.
		/// </summary>
		private int Loglevel = LOG_LEVEL_ERROR;
		
		/**
		 * ログオブジェクトのコンストラクタ
		 * 引数
		 *   logfilename: ログファイル名
		 *   appname: アプリケーション名
		 *   maxSizeKB: ログファイルの最大サイズ
		 */
		public LOG(string logfilename, string appname, int maxSizeKB){
			// このクラスでのエラー有無
			logError = false;
			count = CountFirst;
			try{
				// ログはエラー出力にデフォルトで出力
				appTrace = new TraceSource(appname);
				// Only Error events pass at first; setLevel can widen this later.
				appTrace.Switch.Level = SourceLevels.Error;
				// Removing the default listener leaves the file listener added below as the only
				// output.
				appTrace.Listeners.Remove(DEFAULT_LISTENER);
				// テンポラリフォルダ得る
				String savetarget = Path.GetTempPath();

				// ログのパス
				log_path = savetarget + logfilename;
				setSize(maxSizeKB);

				// ログ出力先をファイルへ
				TextWriterTraceListener fileLog
					= new TextWriterTraceListener(log_path, TRACE_NAME);
				appTrace.Listeners.Add(fileLog);
				// 予期せぬエラーを防ぐためにログファイルをチェックしておく
				checkLog();
			}catch(Exception){
				// エラー発生
				logError = true;
				// A setup failure leaves logError set, so later calls are skipped instead of
				// throwing.
				return;
			}
		}
		
		/**
		 * ログにエラーを出力するメソッド
		 * 引数
		 *   msg: 出力内容
		 */
		public void writeError(string msg){
			if(!logError){
				// ファイルチェック
				checkLog();
				try{
					//現在日時
					string strNow=Blank6 + CHARACTER_TAB + DateTime.Now +
						CHARACTER_PERIOD+ DateTime.Now.Millisecond.ToString(MILLI_FORMAT)+
						CHARACTER_TAB + msg;
					// checkLog takes this same lock while closing and moving the file, so writing
					// and rotating never overlap.
					lock(thisLock){
						appTrace.TraceEvent(TraceEventType.Error, count, strNow);
						appTrace.Flush();
					}
					// Error events always pass the switch, so the count always advances here.
					count++;
					return;
				}catch(Exception){
					// エラー時はログ機能を停止
					logError = true;
					return;
				}
			}
		}
		
		/**
		 * ログに警告を出力するメソッド
		 * 引数
		 *   msg: 出力内容
		 */
		public void writeWarning(string msg){
			if(!logError){
				// ファイルチェック
				checkLog();
				try{
					//現在日時
					string strNow=Blank4 + CHARACTER_TAB + DateTime.Now +
						CHARACTER_PERIOD+ DateTime.Now.Millisecond.ToString(MILLI_FORMAT) +
						CHARACTER_TAB + msg;
					lock(thisLock){
						appTrace.TraceEvent(TraceEventType.Warning, count, strNow);
						appTrace.Flush();
					}
					// Count advances only when Loglevel is 2 or higher, that is, when warnings are
					// actually written; at level 1 the line is filtered out and its number is not
					// used up.
					if(LOG_LEVEL_ERROR <Loglevel){
						count++;
					}
					return;
				}catch(Exception){
					// エラー発生
					logError = true;
					return;
				}
			}
		}

		/**
		 * ログに情報を出力するメソッド
		 * 引数
		 *   msg: 出力内容
		 */
		public void writeInformation(string msg){
			if(!logError){
				// ファイルチェック
				checkLog();
				try{
					//現在日時
					string strNow = CHARACTER_TAB + DateTime.Now +
						CHARACTER_PERIOD + DateTime.Now.Millisecond.ToString(MILLI_FORMAT) +
						CHARACTER_TAB + msg;
					lock(thisLock){
						appTrace.TraceEvent(TraceEventType.Information, count, strNow);
						appTrace.Flush();
					}
					// Advances only at level 3 or higher, where information lines pass the switch.
					if(LOG_LEVEL_WORNING <Loglevel){
						count++;
					}
					return;
				}catch(Exception){
					// エラー発生
					logError = true;
					return;
				}
			}
		}
		
		/**
		 * ログにトレース情報を出力するメソッド
		 * 引数
		 *   msg: 出力内容
		 */
		public void writeTrace(string msg){
			if(!logError){
				// ファイルチェック
				checkLog();
				try{
					//現在日時
					string strNow=Blank4 + CHARACTER_TAB + DateTime.Now +
						CHARACTER_PERIOD+ DateTime.Now.Millisecond.ToString(MILLI_FORMAT) +
						CHARACTER_TAB + msg;
					lock(thisLock){
						appTrace.TraceEvent(TraceEventType.Verbose, count, strNow);
						appTrace.Flush();
					}
					// Advances only at level 4, where the switch is Verbose.
					if(LOG_LEVEL_INFORMATION < Loglevel){
						count++;
					}
					return;
				}catch(Exception){
					// エラー発生
					logError = true;
					return;
				}
			}
		}

		/**
		 * ファイルサイズをKiByte単位で設定するメソッド
		 * 引数
		 *   maxSizeKB: 最大サイズ（KiByte）
		 */
		public void setSize(int maxSizeKB){
			// 0未満は既定値を再設定
			if(maxSizeKB < 0){
				// Negative sizes fall back to 1000 KiB, which is 1,024,000 bytes; setSize(500)
				// gives 512,000 bytes, and 0 turns size checks off in checkLog.
				this.fileMaxSize = KiloByte*MaxSizeKBDefault;
				return;
			}
			// 最大サイズをプロパティに記録
			this.fileMaxSize = maxSizeKB * KiloByte;
		}
		
		/**
		 * ログレベルを設定するメソッド
		 * 引数
		 *   level: ログレベル
		 */
		public void setLevel(int level){
			if(!logError){
				switch(level){
					case LOG_LEVEL_ERROR:
						appTrace.Switch.Level = SourceLevels.Error;
						break;
					case LOG_LEVEL_WORNING:
						appTrace.Switch.Level = SourceLevels.Warning;
						break;
					case LOG_LEVEL_INFORMATION:
						appTrace.Switch.Level = SourceLevels.Information;
						break;
					case LOG_LEVEL_TRACE:
						appTrace.Switch.Level = SourceLevels.Verbose;
						break;
					default:
						break;
				}
				// Stored even for values outside 1 to 4, which leave the switch as it was.
				Loglevel = level ;
			}
		}
		
		/**
		 * 出力チェックのインターバルを設定するメソッド
		 * 引数
		 *   line: 行数
		 */
		public void setCheckInterval(int line){
			// Intervals below 100 are raised to 100, so the size is read at most once per 100
			// counted lines.
			if(line<IntervalDefault){
				this.checkInterval =IntervalDefault;
				return;
			}
			this.checkInterval = line;
		}
		
		/**
		 * ログファイルの容量を確認し、最大サイズを超えていれば初期化するメソッド
		 * 戻り値
		 *  bool: 初期化されたか否か
		 */
		private bool checkLog(){
			// 無限長さログを指定されたらチェックしない
			if(fileMaxSize==Zero){
				return false;
			}
			// 前回調査/初期化から指定ログ回数ログを書き込まれていなければチェックしない
			if((count % checkInterval) != CountFirst ){
				// With interval 100, the size is only read when count is 1, 101, 201 and so on.
				return false;
			}
			try{
				// ログファイルの状態を取得
				FileInfo current = new FileInfo(log_path);
				// Length throws when the file does not exist; the catch below then reports that no
				// rotation happened.
				long sizeNow = current.Length;
				// ログの容量が下回っていたら、何もしない
				if(sizeNow < fileMaxSize){
					return false;
				}
				// ＝＝＝閾値以上＝＝＝
				lock(thisLock){
					// ファイルのリスナを切る
					appTrace.Close();
					// 前にバックアップがあれば削除
					File.Delete(log_path + ".bak");
					// Only one backup is kept; the earlier ".bak" was deleted just before, so this
					// rename does not collide with it.
					File.Move(log_path, log_path + ".bak");
				}
				return true;
			}catch(Exception){
				// ファイルチェック時のエラー発生は無視
				// ただしmoveは管理者権限がないとエラー発生
				return false;
			}
		}
	}
}
