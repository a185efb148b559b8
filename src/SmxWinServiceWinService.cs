/*
 * A Windows service that holds an exclusive write handle on the file named by the offlineFileName
 * app setting, so no other process can open it while the service holds it. OnStart opens the file,
 * or creates it with an empty authresource element. OnStop closes it and rewrites it with that
 * empty element. Custom commands release or reacquire the handle, and fileOwnerFlg records which
 * state applies.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.ServiceProcess;
using System.Text;
using System.IO;

namespace SmxWinService
{
	/// <summary>
	/// SmxWinServiceWinService のサービスの概要
	/// </summary>
	public class SmxWinServiceWinService : System.ServiceProcess.ServiceBase
	{
		public System.IO.FileStream fs;
		public string offlineFileName;

		/// <summary>
		/// A value of 1 means fs is an open handle that this service owns, and 0 means none is
		/// held; every handler checks or sets it before touching fs.
		/// </summary>
		public int fileOwnerFlg = 0;

		/// <summary>
		/// 必要なデザイナ変数。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public SmxWinServiceWinService()
		{
			// この呼び出しは、Windows.Forms コンポーネント デザイナで必要です。
			InitializeComponent();
			offlineFileName = System.Configuration.ConfigurationManager.AppSettings["offlineFileName"];
		}

		// このスレッドはサービスの実行用エントリ ポイントです。
		// サービスが実行されるとき、実行を開始する必要があります。
		static void Main()
		{
			// メインメソッドは、サービスを担当する ServiceBase のインスタンスを生成します
			ServiceBase[] ServicesToRun = new ServiceBase[] { 
			new SmxWinServiceWinService() };
			ServiceBase.Run(ServicesToRun);
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		private void DisposeComponents()
		{
			if(components != null)
			{
				components.Dispose();
			}
		}

		/// <summary>
		///デバッグ用のオプション引数に代わるハンドラ
		///SCM または、サービスを開始するエントリ
		/// </summary>
		protected override void OnStart(string[] args)
		{
			try
			{
				if(File.Exists(offlineFileName))
				{
					// FileShare.None is what keeps other openers out, and an existing file's
					// content is left unchanged.
					fs = new System.IO.FileStream(offlineFileName ,System.IO.FileMode.Open ,System.IO.FileAccess.Write ,System.IO.FileShare.None);
				}
				else
				{
					Encoding enc = Encoding.GetEncoding(932);
					byte[] byteString;
					string wkString = "<authresource></authresource>";
					byteString = enc.GetBytes(wkString);
					fs = new System.IO.FileStream(offlineFileName ,System.IO.FileMode.Create ,System.IO.FileAccess.Write ,System.IO.FileShare.None);
					fs.Write(byteString ,0 ,byteString.Length);
				}
				// Reached only after the open succeeded, so a failed open leaves the flag at 0.
				fileOwnerFlg = 1;
			}
			catch(System.Exception Exc2)
			{
				fileOwnerFlg = 0;
			}
		}
 
		/// <summary>
		/// SCM にサービス停止を通知するハンドラ
		/// </summary>
		protected override void OnStop()
		{
			Encoding enc = Encoding.GetEncoding(932);
			byte[] byteString;
			string wkString = "<authresource></authresource>";
			byteString = enc.GetBytes(wkString);
			try
			{
				if(fileOwnerFlg == 1)
				{
					fs.Close();
					fs.Dispose();
					// The exclusive handle must be closed first, because this truncating open also
					// demands exclusive access; Truncate empties the file before the empty element
					// is written.
					fs = new System.IO.FileStream(offlineFileName ,System.IO.FileMode.Truncate ,System.IO.FileAccess.Write ,System.IO.FileShare.None);
					fs.Write(byteString ,0 ,byteString.Length);
					fs.Close();
					fs.Dispose();
					fileOwnerFlg = 0;
				}
			}
			catch(System.Exception Exc2)
			{
				fileOwnerFlg = 1;
			}
		}

		protected override void OnCustomCommand(int command)
		{
			// Command 128 releases the handle so another process can use the file. Any other
			// custom command value reopens it with FileMode.Open, which fails and leaves the flag
			// at 0 if the file no longer exists.
			if(command == 128)
			{
				try
				{
					if(fileOwnerFlg == 1)
					{
						fs.Close();
						fs.Dispose();
						fileOwnerFlg = 0;
					}
				}
				catch(System.Exception Exc2)
				{
					fileOwnerFlg = 0;
				}
			}
			else
			{
				try
				{
					if(fileOwnerFlg == 0)
					{
						fs = new System.IO.FileStream(offlineFileName ,System.IO.FileMode.Open ,System.IO.FileAccess.Write ,System.IO.FileShare.None);
						fileOwnerFlg = 1;
					}
				}
				catch(System.Exception Exc2)
				{
					fileOwnerFlg = 0;
				}
			}
		}

		#region コンポーネント デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			// 
			// SmxWinServiceWinService
			// 
			this.CanStop = true;
			this.CanPauseAndContinue = true;
			this.AutoLog = true;
			this.ServiceName = "SmxWinService";

		}
		#endregion

		/// <summary>
		/// リソースが使用された後、ランタイムによるクリーンアップをサービスが許可する
		/// ために、Dispose( bool disposing ) をオーバーライドして ServiceBase をクリーン アップします。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			try
			{
				if( disposing )
				{
					DisposeComponents();
				}
			}
			finally
			{
				base.Dispose( disposing );
			}
		}
	}
}
