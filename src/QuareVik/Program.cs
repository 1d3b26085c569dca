/*
 * Starts BELDETECService through ServiceBase.Run when the process is not interactive; in an
 * interactive session it builds the service from the same arguments and calls ServiceStart
 * directly.
 */
using System.ServiceProcess;

namespace QuareVik
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (!System.Environment.UserInteractive)
            {            
                ServiceBase[] ServicesToRun = new ServiceBase[]
                {
                    new BELDETECService(args)
                };
                ServiceBase.Run(ServicesToRun);
            }
            else
            {
                BELDETECService beldetec = new BELDETECService(args);
                beldetec.ServiceStart();              
            }
        }
    }
}
