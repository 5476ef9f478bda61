using Agilent.RedCargo.Connectivity.Agent.Models;
using Microsoft.AspNet.SignalR;
using System;
using System.Configuration;
using System.Windows.Forms;

namespace Agilent.RedCargo.Connectivity.Agent
{
    static class Program
    {
        /// <summary>
        /// Makes sure of the localhost certificate and the URL protocol, serves the hub on the
        /// ServerUrl setting, and runs until Application.Exit.
        /// </summary>
        [STAThread]
        static void Main()
        {
            CertUtil.CheckCert();
            Utility.RegisterURLProtocol("redcargo", Utility.InstallationFolder(), "URL:Red Cargo Agent Protocol");
            Utility.ShowFirefoxActivationPage();

            using (HubHost.Start(ConfigurationManager.AppSettings["ServerUrl"], new HubConfiguration()))
            {
                Application.Run();
            }
        }
    }
}
