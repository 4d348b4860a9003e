/*
 * Entry point that runs XtuService1 under the Windows service control manager.
 */
using System.ServiceProcess;

namespace XtuService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new XtuService1());
        }
    }
}
