/*
 * Presents a client application whose process name and bundle name both come back as String.Empty.
 */
using System;

namespace Zalbevan.DefaultWinPlugin
{
	public class DefaultWinApplication : ClientApplication
	{
		protected override String GetProcessName()
		{
			return String.Empty;
		}

		protected override String GetBundleName()
		{
			return String.Empty;
		}
	}
}
