using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;

namespace JaltaBex.App.Integration;

/// <summary>
/// Libera no Windows Defender Firewall a porta da API, para outros computadores da rede passarem a
/// consumir a declaração. A regra é criada com elevação.
/// </summary>
public static class WindowsFirewall
{
    /// <summary>Nome da regra (display name no Windows Defender Firewall), separado por porta.</summary>
    public static string RuleName(int port) => $"Auditor de Midia API ({port})";

    /// <summary>Indica se a regra para a porta atual já existe no Defender. <c>null</c> se não foi possível conferir.</summary>
    public static async Task<bool?> RuleExistsAsync(int port)
    {
        try
        {
            // netsh exits with 0 only when a rule with this name exists, so the exit code alone
            // answers the question.
            var info = new ProcessStartInfo("netsh", $"advfirewall firewall show rule name=\"{RuleName(port)}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var p = Process.Start(info)!;
            // Output is drained before waiting so a full pipe buffer cannot keep the process from
            // exiting.
            await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            return p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Thrown when netsh cannot be started; the caller gets "unknown" rather than "no
            // rule".
            return null;
        }
    }

    /// <returns>
    /// <c>true</c> se a regra ficou criada. <c>false</c> se o usuário cancelou a elevação na UAC ou
    /// se a regra não aparece depois do netsh.
    /// </returns>
    public static async Task<bool> AllowPortAsync(int port, int? previousPort)
    {
        var commands = new List<string>();
        // When the port changed, the rule for the old port is removed so it does not stay open.
        if (previousPort is int assigned && assigned != port)
        {
            commands.Add($"netsh advfirewall firewall delete rule name=\"{RuleName(assigned)}\"");
        }
        // Deleting the rule for this port first keeps a repeated call from leaving duplicate rules
        // with the same name.
        commands.Add($"netsh advfirewall firewall delete rule name=\"{RuleName(port)}\"");
        commands.Add($"netsh advfirewall firewall add rule name=\"{RuleName(port)}\" dir=in action=allow protocol=TCP localport={port} profile=private,domain");

        try
        {
            // All commands run in one elevated cmd so the user sees a single UAC prompt; "&" runs
            // each even if a delete finds nothing.
            var info = new ProcessStartInfo("cmd.exe", "/c " + string.Join(" & ", commands))
            {
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var p = Process.Start(info)!;
            await p.WaitForExitAsync();

            // A elevação pode retornar sem ter criado a regra, então o resultado é conferido em vez
            // de supor que deu certo.
            return await RuleExistsAsync(port) == true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return false;
        }
    }

    /// <summary>
    /// Indica se alguma rede conectada está classificada como pública, onde a regra (perfis privado
    /// e de domínio) não vale. <c>false</c> se não foi possível conferir.
    /// </summary>
    public static bool HasPublicNetwork()
    {
        try
        {
            // Creates the Windows network list manager through COM; a missing class counts as
            // "could not check".
            var type = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
            if (type is null) return false;

            dynamic manager = Activator.CreateInstance(type)!;
            // 1: só as redes conectadas; categoria 0: pública.
            foreach (var network in manager.GetNetworks(1))
            {
                // Category comes back as a COM value, so it is cast before the comparison.
                if ((int)network.GetCategory() == 0) return true;
            }
            return false;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or RuntimeBinderException)
        {
            // Any failure of the late-bound COM calls is treated as "no public network" instead of
            // an error.
            return false;
        }
    }
}
