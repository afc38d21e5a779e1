using de_telratra_fe2_opc;
using Softing.OPCToolbox.Server;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Xunit;

namespace FE2OPC.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainStopsAtTheRefusedLicence()
        {
            int entries = Opc.EventLogMessages().Length;

            typeof(FE2OPCService).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            string[] logged = Opc.EventLogMessages().Skip(entries).ToArray();
            Assert.Contains("Initialize OPC server 01-2023...", logged);
            Assert.Contains(logged, message => message.StartsWith("Activation DA Server Failed"));
            Assert.Contains("Not succeeded. Terminating...", logged);
            Assert.DoesNotContain("Handling command line", string.Join("\n", logged));
            Assert.Equal("FE2 OPC", Application.Instance.ServiceName);
        }

        [Fact]
        public void RegserverRegistersBehindTheLicence()
        {
            var server = new OpcServer();
            server.ServiceName = "FE2 OPC";
            server.Initialize();
            Application.Instance.Initialize(new ElementCreator());

            int result = 0;
            string output = Opc.Output(() => result = server.ProcessCommandLine("FE2OPC.exe /regserver"));

            Assert.Equal(1, result);
            Assert.Contains("register DA server {3F692FEA-7BD2-4AB2-A410-BCDBAF1491FC} (telratra.fe2.opc.DA.1", output);
            Assert.Contains("register AE server {A89818B0-A0DD-4CFA-8D26-553056958739} (de.telratra.fe2.opc.AE.1", output);
            Assert.Equal(0, server.ProcessCommandLine("FE2OPC.exe"));
        }

        [Fact]
        public void InstallerInstallsTheServiceUnderItsOwnName()
        {
            var installers = typeof(FE2OPCService).Assembly.GetTypes()
                .Where(type => type.GetCustomAttributes(typeof(System.ComponentModel.RunInstallerAttribute), false).Any())
                .Select(type => (Installer)System.Activator.CreateInstance(type))
                .SelectMany(installer => installer.Installers.Cast<Installer>());

            var serviceInstaller = installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new FE2OPCService().ServiceName, serviceInstaller.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, serviceInstaller.StartType);
            Assert.Single(installers.OfType<ServiceProcessInstaller>());
        }

        [Fact]
        public void ShowObjectTreePrintsTheAddressSpace()
        {
            var server = Opc.StartWithUnits(new de.telratra.fe2.opc.Unit { Name = "Löschzug Nord", Code = "4711" });

            string tree = Opc.Output(server.ShowObjectTree).Replace("\r", "");

            Assert.StartsWith("CURRENT ADDRESS SPACE\n[fe2]\n  [state]\n  [state_gae]\n  [alarm]\n  [bis]\n    [state]\n"
                + "  [Units]\n    [4711]\n      [lastalarm]\n      [state]\n[Error]\n[CMD]\n", tree);
            Assert.Equal("state", Opc.Find("fe2.Units.4711.state").Name);
        }

        [Fact]
        public void DuplicateUnitCodesFailTheBuildOfTheAddressSpace()
        {
            var server = Opc.StartWithUnits();
            OpcServer.units.Add(new de.telratra.fe2.opc.Unit { Name = "Löschzug Nord", Code = "4711" });
            OpcServer.units.Add(new de.telratra.fe2.opc.Unit { Name = "Löschzug Süd", Code = "4711" });

            Assert.Equal(Softing.OPCToolbox.ResultCode.E_FAIL, server.BuildAddressSpace());
        }
    }
}
