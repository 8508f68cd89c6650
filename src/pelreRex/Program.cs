using System.ServiceProcess;

namespace pelreRex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Hosts the single Ambassador service in this process.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new Ambassador()  
            };
            ServiceBase.Run(ServicesToRun);
        
        }
    }
}
