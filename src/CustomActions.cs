/*
 * Two Windows Installer custom actions manage a certificate binding for a local tablet web service
 * by building a PowerShell script and running it in a new runspace. AddCert stops the service and
 * clears two thumbprints from the certificate stores. It then imports a PFX whose path comes from
 * the installer session, re-creates the HTTP URL reservations and the SSL binding on port 47290,
 * and starts the service again. DeleteCert removes the reservations and binding only when the
 * current binding matches the expected thumbprint and application ID, then removes the
 * certificate. Both write script output to the installer log, but only AddCert can report failure.
 */
using System;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using Microsoft.Deployment.WindowsInstaller;

namespace SigWeb_Cert_Updater
{
    public class CustomActions
    {

       
        [CustomAction]
        public static ActionResult AddCert(Session session)
        {
            session.Log("Begin AddCert");
            // The PFX path arrives through CustomActionData, the property through which a deferred
            // custom action receives its data; the path is the only value this method takes from
            // the installer.
            string certPfxPath = session["CustomActionData"];
            session.Log("Pfx Address: " + certPfxPath);
            String serviceName = "Topaz SigWeb Tablet Service";

            /** PowerShell Variables **/
            String topazCertStorePath = "Cert:\\LocalMachine\\MY";
            String topazCertStoreName = "My";
            String topazCertThumbprint = "a64d247549bba03dbcdd7d914c83d42ae6db8215";
            String topazCertPassword = "PFX_PASSWORD_PLACEHOLDER";

            String newCertStorePath = "Cert:\\LocalMachine\\MY";
            String newCertStoreName = "My";
            String newCertThumbprint = "5871bc84d08de430c94fc7069bad02298abf5191";

            String appId = "ea241d14-6f14-4d74-96c6-21e8e7a0f871";

            Runspace runSpace = RunspaceFactory.CreateRunspace();
            runSpace.Open();
            // The path is handed to the script as a runspace variable rather than spliced into the
            // script text, and the script quotes "$certPfxPath", so a path containing spaces still
            // reaches certutil as one argument.
            runSpace.SessionStateProxy.SetVariable("certPfxPath", certPfxPath);

            PowerShell powerShellInstance = PowerShell.Create();
            powerShellInstance.Runspace = runSpace;

            // Process scope changes the policy only for this runspace's process and leaves the
            // machine setting alone.
            powerShellInstance.AddScript("Set-ExecutionPolicy -Scope Process -ExecutionPolicy Unrestricted;");
            // Order matters: the service is stopped before its certificate is replaced, both
            // thumbprints are deleted before the import, and each netsh entry is deleted before it
            // is added, since adding over an existing reservation or binding fails. The first
            // $isCertAdded captures certutil's exit code; the second uses the exit code of the
            // last netsh call, the sslcert add. The service is started whenever it exists, even if
            // it was not running at the start.
            powerShellInstance.Commands.AddScript("$serviceName = '" + serviceName + "'; " +
                                                  "If (Get-Service $serviceName -ErrorAction SilentlyContinue) { " +
                                                  "If ((Get-Service $serviceName).Status -eq 'Running') {" +
                                                  "\tnet stop $serviceName;} }; " +
                                                  "if(Get-ChildItem -Path " + topazCertStorePath + " | Where-Object {$_.Thumbprint -eq '" + topazCertThumbprint + "'}){ " +
                                                  "certutil -delstore " + topazCertStoreName + " " + topazCertThumbprint + "; " +
                                                  "certutil -delstore -user " + topazCertStoreName + " " + topazCertThumbprint + "; }; " +
                                                  "if(Get-ChildItem -Path " + newCertStorePath + " | Where-Object {$_.Thumbprint -eq '" + newCertThumbprint + "'}){ " +
                                                  "certutil -delstore " + newCertStoreName + " " + newCertThumbprint + "; " +
                                                  "certutil -delstore -user " + newCertStoreName + " " + newCertThumbprint + "; }; " +
                                                  "certutil -f -p " + topazCertPassword + " -importpfx \"$certPfxPath\";" +
                                                  "$isCertAdded = $LASTEXITCODE -eq 0; " +
                                                  "netsh http delete urlacl url=http://+:47289/SigWeb/; " +
                                                  "netsh http delete urlacl url=https://+:47290/SigWeb/; " +
                                                  "netsh http delete sslcert ipport=0.0.0.0:47290; " +
                                                  "netsh http add urlacl url=http://+:47289/SigWeb/ user=everyone; " +
                                                  "netsh http add urlacl url=https://+:47290/SigWeb/ user=everyone; " +
                                                  "netsh http add sslcert ipport=0.0.0.0:47290 certhash=" + newCertThumbprint + " appid='{" + appId + "}'  certstorename=" + newCertStoreName + "; " +
                                                  "$isCertAdded = $isCertAdded -and $LASTEXITCODE -eq 0; " +
                                                  "If (Get-Service $serviceName -ErrorAction SilentlyContinue) { " +
                                                  "net start $serviceName; };");

            // Output and errors are logged. The action fails when the PFX import or the sslcert
            // binding failed.
            foreach (PSObject psObject in powerShellInstance.Invoke())
            {
                if (psObject != null)
                {
                    session.Log(psObject.ToString());
                }
            }
            foreach (ErrorRecord errorRecord in powerShellInstance.Streams.Error)
            {
                session.Log(errorRecord.ToString());
            }
            // GetVariable returns an object, and true.Equals is true only for a boxed Boolean
            // true, so a null or missing variable counts as failure.
            Boolean isCertAdded = true.Equals(runSpace.SessionStateProxy.GetVariable("isCertAdded"));
            // The variable lives in the runspace's session state, so it must be read before the
            // runspace is closed.
            runSpace.Close();
            session.Log("End AddCert");
            return isCertAdded ? ActionResult.Success : ActionResult.Failure;
        }

        /// <summary>
        /// Always returns Success, whatever the script did, so removal never blocks the uninstall.
        /// </summary>
        [CustomAction]
        public static ActionResult DeleteCert(Session session)
        {
            session.Log("Begin DeleteCert");

            String newCertStorePath = "Cert:\\LocalMachine\\MY";
            String newCertStoreName = "My";
            String newCertThumbprint = "5871bc84d08de430c94fc7069bad02298abf5191";
            String serviceName = "Topaz SigWeb Tablet Service";
            String appId = "ea241d14-6f14-4d74-96c6-21e8e7a0f871";
            

            Runspace runSpace = RunspaceFactory.CreateRunspace();
            runSpace.Open();

            

            PowerShell powerShellInstance = PowerShell.Create();
            powerShellInstance.Runspace = runSpace;

            


           
            powerShellInstance.AddScript("Set-ExecutionPolicy -Scope Process -ExecutionPolicy Unrestricted;");
            
            // Each non-blank line of the netsh output is split on ': ', so a label such as
            // 'Certificate Hash' lands at index i and its value at i+1. Both flags must be set,
            // meaning the thumbprint and the application ID both match, before the reservations
            // and binding are deleted and the service is stopped. The certificate deletion after
            // that block runs in every case; its existence check looks only in LocalMachine\MY,
            // although certutil also deletes from the user store.
            powerShellInstance.Commands.AddScript("$isInstalledCertHash = 0;$isInstalledCertAppId = 0;$certInfo = netsh http show sslcert ipport=0.0.0.0:47290;$certInfo " + 
                                                  " | Where-Object {$_ -match '\\S'} | ForEach-Object{$line = $_ -split '\\s +`n' | Where-Object {$_};" +
                                                  "$line = $line -split ': ';for($i=0; $i -lt $line.Count ; $i++){if($line[$i].Contains('Certificate Hash') " +
                                                  "-and $line[$i+1].Contains('" + newCertThumbprint + "')){$isInstalledCertHash = 1;};if($line[$i].Contains('Application ID')" +
                                                  " -and $line[$i+1].Contains('{" + appId + "}')){$isInstalledCertAppId = 1;};};};" +
                                                  "if(($isInstalledCertHash -eq 1) -and ($isInstalledCertAppId -eq 1))" +
                                                  "{netsh http delete urlacl url=http://+:47289/SigWeb/;" +
                                                  "netsh http delete urlacl url=https://+:47290/SigWeb/;" +
                                                  "netsh http delete sslcert ipport=0.0.0.0:47290;" +
                                                  "$serviceName = '"+serviceName+"';" +
                                                  "If (Get-Service $serviceName -ErrorAction SilentlyContinue) {" +
                                                  "If ((Get-Service $serviceName).Status -eq 'Running') {" +
                                                  "net stop $serviceName;};" +
                                                  "};};" +
                                                  "if(Get-ChildItem -Path " + newCertStorePath + " | Where-Object {$_.Thumbprint -eq '" + newCertThumbprint + "'})" +
                                                  "{ certutil -delstore " + newCertStoreName + " " + newCertThumbprint + "; " +
                                                  "certutil -delstore -user " + newCertStoreName + " " + newCertThumbprint + "; };");

            // Output is only logged here; nothing is read back from the runspace to change the
            // result.
            foreach (PSObject psObject in powerShellInstance.Invoke())
            {
                if (psObject != null)
                {
                    session.Log(psObject.ToString());
                }
            }
            runSpace.Close();
            session.Log("End DeleteCert");

            return ActionResult.Success;
        }
    }
}
