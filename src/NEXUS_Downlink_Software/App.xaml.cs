using System.Windows;

namespace NEXUS_Downlink_Software
{
	public partial class App : Application
	{
	}
}
