/*
 * Runs the update core as a Windows service. The constructor passes a display name to the base and
 * builds settings that carry the service name and have debug output on. Starting the service calls
 * Init, which creates the core from those settings. Disposal releases the designer container
 * before the base class disposes.
 */
using System.ServiceProcess;

using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Models;

namespace IM.Service.UpdateServiceHost
{
	public class UpdateServiceHost : SimpleServiceBase
	{
		private IM.Service.UpdateService.Core core;
		private IServiceSettings settings;
		private System.ComponentModel.IContainer components = null;

		public UpdateServiceHost()
			: base("IM Update Service")
		{
			this.InitializeComponent();
			settings = new ServiceSettings { ServiceName = this.ServiceName, EnableDebugOutput = true };
		}

		public override void Init()
		{
			// Passing settings by ref lets the core replace the settings object this host holds.
			core = new IM.Service.UpdateService.Core(ref settings);
		}

		protected override void OnStart(string[] args)
		{
			Init();
		}

		protected override void OnStop()
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

		#endregion
	}
}
