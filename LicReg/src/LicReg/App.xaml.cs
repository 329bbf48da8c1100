/*
 * Startup handler that ends the app when Check rejects a key built from the hashed install path,
 * and otherwise lets the localizer end startup.
 */
using System;
using System.Data;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

using Common.Localize;
using Common.Utility;
using Common.Windows;

namespace LicReg
{
	public partial class App : Application
	{
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			// 중복 실행을 방지한다.
			var crypto = new SHA1CryptoServiceProvider();
			// Lowercasing first means paths to the same install that differ only in letter case
			// give the same key.
			var hash =
					crypto.ComputeHash(Encoding.Unicode.GetBytes(System.Reflection.Assembly.GetEntryAssembly().Location.ToLowerInvariant()
					));
			if (!DuplicateChecker.Default.Check("LicReg" + Str.BytesToStr(hash)))
			{
				DuplicateChecker.Default.DoNotify();
				Shutdown();
				// Shutdown does not leave this handler, so the return keeps the localizer from
				// running.
				return;
			}

			// 로컬라이징 사용.
			if(Common.Localize.Localizer.Run(e.Args))
				Shutdown();
		}
	}
}
