using System.ServiceProcess;
namespace ralteNex
{
    static class Program
    {
        /// <summary>
        /// Entry point that hands the single ralteNex service to the Service Control Manager.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new ralteNex()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
