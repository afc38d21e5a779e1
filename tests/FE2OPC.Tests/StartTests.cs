/*
 * Tests of how the service process starts and installs, none of them using the RunningService
 * fixture. Main is invoked by reflection and has to stop when the toolkit refuses the licence. The
 * certificate check runs in a separate AppDomain whose configuration file has been changed. The
 * /regserver command line, the installer classes, the printed address-space tree and the refusal
 * of duplicate unit codes are checked against the toolkit server directly.
 */
using de_telratra_fe2_opc;
using Softing.OPCToolbox.Server;
using System;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Xunit;

namespace FE2OPC.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainStopsAtTheRefusedLicence()
        {
            // The log can hold entries from before this test, so only the entries after this count
            // are examined.
            int entries = Opc.EventLogMessages().Length;

            // Main is private and static, so reflection calls it with no arguments; the test goes
            // on only if it returns.
            typeof(FE2OPCService).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            string[] logged = Opc.EventLogMessages().Skip(entries).ToArray();
            Assert.Contains("Initialize OPC server 01-2023...", logged);
            Assert.Contains(logged, message => message.StartsWith("Activation DA Server Failed"));
            Assert.Contains("Not succeeded. Terminating...", logged);
            // After the refused activation, Main does not go on to handle the command line.
            Assert.DoesNotContain("Handling command line", string.Join("\n", logged));
            // The service name is set on the toolkit application even though startup stops.
            Assert.Equal("FE2 OPC", Application.Instance.ServiceName);
        }

        // two certificates for CN=127.0.0.1: one signed by itself, one by a CA
        private const string SelfSigned = "MIIBfzCCASWgAwIBAgIUd2ZZ+u6ZL0MIl1VEubQGrQL1eRUwCgYIKoZIzj0EAwIwFDESMBAGA1UEAwwJMTI3LjAuMC4xMCAXDTI2MTIxODE0MjU0NVoYDzIxMjYxMTI0MTQyNTQ1WjAUMRIwEAYDVQQDDAkxMjcuMC4wLjEwWTATBgcqhkjOPQIBBggqhkjOPQMBBwNCAAR8gjli7mvH/kqOEPdvEsKnQ7DBCoLQ+38ZbrczFNcfoGS/hKAw+4PeCghnLlyPelyXW+CpZXbkFpaInW9OW5Ovo1MwUTAdBgNVHQ4EFgQU3VYUzPVqfFRscYkBCLYO6cvjOcswHwYDVR0jBBgwFoAU3VYUzPVqfFRscYkBCLYO6cvjOcswDwYDVR0TAQH/BAUwAwEB/zAKBggqhkjOPQQDAgNIADBFAiALbEZHjq4gFUt1gwTM/swc06Te61SN9zIJRg7mXFO8zAIhALKSawQK+rmm03r0AsRC1CDN9tUtvZA8lkkZRFnWb27Y";
        private const string SignedByCa = "MIIBIjCByQIUaB7/rddFlw996r/MBN/SNE2GOeswCgYIKoZIzj0EAwIwEjEQMA4GA1UEAwwHVGVzdCBDQTAgFw0yNjEyMTgxNDMwMzhaGA8yMTI2MTEyNDE0MzAzOFowFDESMBAGA1UEAwwJMTI3LjAuMC4xMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEk3R5TAAPV/cGxsRGdzNkJKpWTdaIqmuvNKN1sXetpKi3HGGupIdg1YE8IGVgVJGKg04+bgI12lCCb+JB727tdTAKBggqhkjOPQQDAgNIADBFAiA2OALR4gd0bRd7YwgiZwdYMwAfAPb9s1A/Iw87jdKXxAIhANwid1QI9HEXOyRcQ4yg69Hi8mzMhBYi0n3qLoVK7o2y";

        [Fact]
        public void AllowingSelfSignedCertificatesAcceptsThemForTheirNameOnly()
        {
            // Copies the test configuration to a temporary file with allowSelfSignedCertificates
            // switched to true. A new AppDomain reads that file, so the current domain's
            // configuration and its ServicePointManager callback stay as they were.
            string config = Path.GetTempFileName();
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("\"allowSelfSignedCertificates\" value=\"false\"", "\"allowSelfSignedCertificates\" value=\"true\""));
            var domain = AppDomain.CreateDomain("self-signed", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });

            domain.DoCallBack(CheckCertificates);

            // The results come back through the other domain's data slot, because the check runs
            // there. Only the self-signed certificate with chain errors alone is accepted; the
            // name mismatch and the CA-signed certificate are refused.
            Assert.Equal(new[] { true, false, false }, (bool[])domain.GetData("accepted"));
            AppDomain.Unload(domain);
            File.Delete(config);
        }

        private static void CheckCertificates()
        {
            // Constructing the service sets the validation callback that the next line reads.
            new FE2OPCService();
            var check = ServicePointManager.ServerCertificateValidationCallback;
            var selfSigned = new X509Certificate2(Convert.FromBase64String(SelfSigned));
            AppDomain.CurrentDomain.SetData("accepted", new[] {
                check(null, selfSigned, null, SslPolicyErrors.RemoteCertificateChainErrors),
                check(null, selfSigned, null, SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch),
                check(null, new X509Certificate2(Convert.FromBase64String(SignedByCa)), null, SslPolicyErrors.RemoteCertificateChainErrors) });
        }

        [Fact]
        public void RegserverRegistersBehindTheLicence()
        {
            var server = new OpcServer();
            server.ServiceName = "FE2 OPC";
            server.Initialize();
            Application.Instance.Initialize(new ElementCreator());

            int result = 0;
            // /regserver returns 1 and prints the DA and AE class ids and program ids it
            // registers; a plain command line returns 0.
            string output = Opc.Output(() => result = server.ProcessCommandLine("FE2OPC.exe /regserver"));

            Assert.Equal(1, result);
            Assert.Contains("register DA server {3F692FEA-7BD2-4AB2-A410-BCDBAF1491FC} (telratra.fe2.opc.DA.1", output);
            Assert.Contains("register AE server {A89818B0-A0DD-4CFA-8D26-553056958739} (de.telratra.fe2.opc.AE.1", output);
            Assert.Equal(0, server.ProcessCommandLine("FE2OPC.exe"));
        }

        [Fact]
        public void InstallerInstallsTheServiceUnderItsOwnName()
        {
            // Collects every installer nested in the assembly's RunInstaller classes. The query is
            // lazy, so each OfType below creates those classes again.
            var installers = typeof(FE2OPCService).Assembly.GetTypes()
                .Where(type => type.GetCustomAttributes(typeof(System.ComponentModel.RunInstallerAttribute), false).Any())
                .Select(type => (Installer)System.Activator.CreateInstance(type))
                .SelectMany(installer => installer.Installers.Cast<Installer>());

            var serviceInstaller = installers.OfType<ServiceInstaller>().Single();
            // The single ServiceInstaller must use the name the service itself reports and start
            // automatically.
            Assert.Equal(new FE2OPCService().ServiceName, serviceInstaller.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, serviceInstaller.StartType);
            Assert.Single(installers.OfType<ServiceProcessInstaller>());
        }

        [Fact]
        public void ShowObjectTreePrintsTheAddressSpace()
        {
            var server = Opc.StartWithUnits(new de.telratra.fe2.opc.Unit { Name = "Löschzug Nord", Code = "4711" });

            // Carriage returns are stripped so the expected text uses \n alone. Each level indents
            // by two spaces, and a unit's lastalarm comes before its state.
            string tree = Opc.Output(server.ShowObjectTree).Replace("\r", "");

            Assert.StartsWith("CURRENT ADDRESS SPACE\n[fe2]\n  [state]\n  [state_gae]\n  [alarm]\n  [bis]\n    [state]\n"
                + "  [Units]\n    [4711]\n      [lastalarm]\n      [state]\n[Error]\n[CMD]\n", tree);
            // Find matches the full item id, while Name holds only the last segment.
            Assert.Equal("state", Opc.Find("fe2.Units.4711.state").Name);
        }

        [Fact]
        public void DuplicateUnitCodesFailTheBuildOfTheAddressSpace()
        {
            // No units are passed at first; then two units with the same code go into the static
            // list, so the rebuild meets the duplicate and must return E_FAIL rather than throw.
            var server = Opc.StartWithUnits();
            OpcServer.units.Add(new de.telratra.fe2.opc.Unit { Name = "Löschzug Nord", Code = "4711" });
            OpcServer.units.Add(new de.telratra.fe2.opc.Unit { Name = "Löschzug Süd", Code = "4711" });

            Assert.Equal(Softing.OPCToolbox.ResultCode.E_FAIL, server.BuildAddressSpace());
        }
    }
}
