/*
 * Collects hardware identifiers from WMI into a MachineComponents record. Read runs four
 * independent queries through QueryWmi. Each query returns a dictionary that already holds a key
 * for every requested property, so Read's indexing cannot hit a missing key. If a query fails with
 * a handled error, it is reported through the optional callback and that group's values stay null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using JaltaBex.Core.Licensing;

namespace JaltaBex.App.Licensing;

public static class MachineReader
{
    // Reads machine components from WMI (Windows only)
    public static MachineComponents Read(Action<string, Exception>? onWarning = null)
    {
        var uuidComponents = QueryWmi("Win32_ComputerSystemProduct", ["UUID"], onWarning);
        var boardComponents = QueryWmi("Win32_BaseBoard", ["Manufacturer", "Product", "SerialNumber"], onWarning);
        var biosComponents = QueryWmi("Win32_BIOS", ["Manufacturer", "SerialNumber"], onWarning);
        var cpuComponents = QueryWmi("Win32_Processor", ["ProcessorId", "Name"], onWarning);

        return new MachineComponents(
            SystemUuid: uuidComponents["UUID"],
            BoardManufacturer: boardComponents["Manufacturer"],
            BoardProduct: boardComponents["Product"],
            BoardSerial: boardComponents["SerialNumber"],
            BiosManufacturer: biosComponents["Manufacturer"],
            BiosSerial: biosComponents["SerialNumber"],
            CpuProcessorId: cpuComponents["ProcessorId"],
            CpuName: cpuComponents["Name"]
        );
    }

    private static Dictionary<string, string?> QueryWmi(string wmiClass, string[] props, Action<string, Exception>? onWarning = null)
    {
        // Every requested key starts as null, so the key is present even when the query throws or
        // no instance is found.
        var result = props.ToDictionary(p => p, _ => (string?)null);

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT " + string.Join(',', props) + " FROM " + wmiClass);
            using var instances = searcher.Get();
            // Only the first instance is read. On a machine with two processors, ProcessorId and
            // Name come from the first one returned.
            using var instance = instances.Cast<ManagementBaseObject>().FirstOrDefault();

            if (instance is not null)
            {
                foreach (var prop in props)
                {
                    // A property that is absent or null on the instance stays null.
                    result[prop] = instance[prop]?.ToString();
                }
            }
        }
        catch (Exception ex) when (
            ex is ManagementException
            or System.Runtime.InteropServices.COMException
            or UnauthorizedAccessException)
        {
            // The warning names the WMI class that failed. Exception types other than these three
            // propagate to Read's caller.
            onWarning?.Invoke(wmiClass, ex);
        }

        return result;
    }
}
