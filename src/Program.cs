using System.ServiceProcess;
using zentavik;
using System.Security.Cryptography;

namespace zentavik
{
        static class Program
    {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    static void Main()
        {
        
        // Runs the service under the Service Control Manager; this call blocks until the service
        // stops.
        ServiceBase.Run(new ServiceBase[] { new zentavik() });
    }
}
}
