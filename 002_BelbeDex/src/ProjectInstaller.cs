/*
 * Lets installer tools find and apply the service installers set up in InitializeComponent.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace BelbeDex
{
	[RunInstaller(true)]
	public partial class ProjectInstaller : Installer
	{
		public ProjectInstaller()
		{
			InitializeComponent();
		}
	}
}
