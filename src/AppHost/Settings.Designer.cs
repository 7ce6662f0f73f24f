using System.CodeDom.Compiler;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Configuration;
using System.Diagnostics;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace AppHost
{
	[StandardModule]
	[HideModuleName]
	[DebuggerNonUserCode]
	internal sealed class MySettings
	{
		[HelpKeyword("My.Settings")]
		internal static ApplicationSettings Settings
		{
			get
			{
				return ApplicationSettings.GetInstance();
			}
		}
	}

	[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	internal sealed class ApplicationSettings : ApplicationSettingsBase
	{
		private static ApplicationSettings defaultInstance = (ApplicationSettings)SettingsBase.Synchronized(new ApplicationSettings());

		public ApplicationSettings()
		{
		}

		public static ApplicationSettings GetInstance()
		{
			return defaultInstance;
		}
	}
}
