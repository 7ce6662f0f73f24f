using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace AppHost
{
	[StandardModule]
	[HideModuleName]
	[GeneratedCode("MyTemplate", "11.0.0.0")]
	internal sealed class MyProject
	{
		private static readonly ContextProvider<MyComputer> computerProvider = new ContextProvider<MyComputer>();
		private static readonly ContextProvider<MyApplication> applicationProvider = new ContextProvider<MyApplication>();
		private static readonly ContextProvider<Microsoft.VisualBasic.ApplicationServices.User> userProvider = new ContextProvider<Microsoft.VisualBasic.ApplicationServices.User>();
		private static readonly ContextProvider<WebServicesHost> webServicesProvider = new ContextProvider<WebServicesHost>();

		[HelpKeyword("My.Computer")]
		internal static MyComputer Computer
		{
			[DebuggerHidden]
			get
			{
				return computerProvider.GetInstance();
			}
		}

		[HelpKeyword("My.Application")]
		internal static MyApplication Application
		{
			[DebuggerHidden]
			get
			{
				return applicationProvider.GetInstance();
			}
		}

		[HelpKeyword("My.User")]
		internal static Microsoft.VisualBasic.ApplicationServices.User User
		{
			[DebuggerHidden]
			get
			{
				return userProvider.GetInstance();
			}
		}

		[HelpKeyword("My.WebServices")]
		internal static WebServicesHost WebServices
		{
			[DebuggerHidden]
			get
			{
				return webServicesProvider.GetInstance();
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		[MyGroupCollection("System.Web.Services.Protocols.SoapHttpClientProtocol", "Create__Instance__", "Dispose__Instance__", "")]
		internal sealed class WebServicesHost
		{
			[DebuggerHidden]
			private static T Create__Instance__<T>(T instance) where T : new()
			{
				object obj2;
				if (instance == null)
				{
					obj2 = Activator.CreateInstance<T>();
				}
				else
				{
					obj2 = instance;
				}
				return (T) obj2;
			}

			[DebuggerHidden]
			[EditorBrowsable(EditorBrowsableState.Never)]
			internal Type GetWrappedType()
			{
				return typeof(WebServicesHost);
			}

			[DebuggerHidden]
			private void Dispose__Instance__<T>(ref T instance)
			{
				instance = default(T);
			}

			[EditorBrowsable(EditorBrowsableState.Never)]
			[DebuggerHidden]
			public override bool Equals(object o)
			{
				return base.Equals(o);
			}

			[EditorBrowsable(EditorBrowsableState.Never)]
			[DebuggerHidden]
			public override int GetHashCode()
			{
				return base.GetHashCode();
			}

			[DebuggerHidden]
			[EditorBrowsable(EditorBrowsableState.Never)]
			public override string ToString()
			{
				return base.ToString();
			}

			[EditorBrowsable(EditorBrowsableState.Never)]
			[DebuggerHidden]
			public WebServicesHost()
			{
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		[ComVisible(false)]
		internal sealed class ContextProvider<T> where T : new()
		{
			private readonly Microsoft.VisualBasic.MyServices.Internal.ContextValue<T> contextValue;

			[DebuggerHidden]
			[SpecialName]
			internal T GetInstance()
			{
				T val = this.contextValue.Value;
				if (val == null)
				{
					val = Activator.CreateInstance<T>();
					this.contextValue.Value = val;
				}
				return val;
			}

			[DebuggerHidden]
			[EditorBrowsable(EditorBrowsableState.Never)]
			public ContextProvider()
			{
				this.contextValue = new Microsoft.VisualBasic.MyServices.Internal.ContextValue<T>();
			}
		}
	}
}
