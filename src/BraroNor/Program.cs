/*
 * Runs the process as a Windows service that hosts one ShopPayService until the service control
 * manager stops it.
 */
using System.ServiceProcess;

namespace BraroNor
{
    class Program
    {
        /// <summary>
        ///  应用程序的主入口点。
        /// </summary>
        static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new ShopPayService()
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
