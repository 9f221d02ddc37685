using System;
using Microsoft.Deployment.WindowsInstaller;

namespace SeldeVo
{
    /// <summary>
    /// Plays the installer's part: hands a session to the custom action and reads CANINSTALL back.
    /// </summary>
    class Program
    {
        static void Main()
        {
            using (Session session = Session.FromHandle((IntPtr)1, false))
            {
                ActionResult result = CustomAction.IsDeviceConnected(session);
                Console.WriteLine(result);
                Console.WriteLine("CANINSTALL=" + session["CANINSTALL"]);
            }
        }
    }
}
