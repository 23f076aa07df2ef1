// Stand-in for the Windows service manager (System.ServiceProcess), which Mono lacks: the state is read from the registry; see README.md.
using Microsoft.Win32;

namespace System.ServiceProcess
{
    /// <summary>
    /// A Windows service, looked up in HKLM\SYSTEM\CurrentControlSet\Services\&lt;name&gt;. Its value
    /// "Status" holds the state as a ServiceControllerStatus name; an installed service without it
    /// is Stopped. Status is read anew on each access.
    /// </summary>
    public class ServiceController
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        private readonly string _name;

        public ServiceController(string name)
        {
            _name = name;
        }

        /// <exception cref="InvalidOperationException">The service is not installed, or its Status value is not a state name.</exception>
        public ServiceControllerStatus Status
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + _name))
                {
                    if (key == null)
                    {
                        throw new InvalidOperationException($"Service {_name} was not found on computer '.'.");
                    }
                    var value = key.GetValue("Status") as string;
                    if (value == null)
                    {
                        return ServiceControllerStatus.Stopped;
                    }
                    ServiceControllerStatus status;
                    if (!Enum.TryParse(value.Trim(), true, out status) || !Enum.IsDefined(typeof(ServiceControllerStatus), status))
                    {
                        throw new InvalidOperationException($"Service {_name} has an unknown Status '{value}'.");
                    }
                    return status;
                }
            }
        }
    }
}
