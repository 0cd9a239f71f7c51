using System;
using Microsoft.Deployment.WindowsInstaller;

namespace SigWeb_Cert_Updater
{
    // Does the installer's part: makes a session, hands the PFX path on in CustomActionData, and
    // calls the custom action named by the first argument.
    public class Program
    {
        public static void Main(String[] args)
        {
            Session session = new Session();
            if (args.Length > 1)
            {
                session["CustomActionData"] = args[1];
            }
            ActionResult result = (ActionResult)typeof(CustomActions).GetMethod(args[0]).Invoke(null, new Object[] { session });
            Console.WriteLine(result);
        }
    }
}
