// Stand-in: the Windows account directory (a domain controller) is not on this machine. This file
// stands in for it with a small accounts file, whose path is the setting WindowsAccountsFile.
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Users;

public record WindowsAccount(string AccountName, string Sid, string Password, string DisplayName, string Email);

public class WindowsAccountDirectory
{
    private readonly string _path;

    public WindowsAccountDirectory(IConfiguration configuration)
    {
        _path = Path.GetFullPath(configuration["WindowsAccountsFile"] ?? "accounts.json", AppContext.BaseDirectory);
    }

    public WindowsAccount[] Accounts =>
        File.Exists(_path) ? JsonConvert.DeserializeObject<WindowsAccount[]>(File.ReadAllText(_path)) ?? [] : [];

    /// <summary>
    /// The account with this name, given with its domain (DOMAIN\name) or without it.
    /// </summary>
    public WindowsAccount? FindByName(string name) =>
        Accounts.FirstOrDefault(a =>
            a.AccountName.Equals(name, StringComparison.OrdinalIgnoreCase) ||
            a.AccountName.Split('\\')[^1].Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether DOMAIN\name is an account of the file and the password is its own, as a Windows
    /// credential check answers.
    /// </summary>
    public bool ValidateCredentials(string domain, string username, string? password) =>
        Accounts.Any(a => a.AccountName.Equals($"{domain}\\{username}", StringComparison.OrdinalIgnoreCase) && a.Password == password);

    public WindowsAccount? FindBySid(string sid) =>
        Accounts.FirstOrDefault(a => a.Sid.Equals(sid, StringComparison.OrdinalIgnoreCase));
}
