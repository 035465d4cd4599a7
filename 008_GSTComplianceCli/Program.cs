/*
 * Runs one command per process. It parses the arguments and finds the command by name, ignoring
 * case; when no command or an unknown one is named, it lists every command's usage. Otherwise it
 * builds the services, prepares the database, writes the licence status to standard error, signs
 * in if the command needs a user, and runs the command in a new scope. Results print as plain
 * strings or as indented JSON with enum names and no password hash or salt. An exception, other
 * than OutOfMemoryException, prints its message and gives exit code 1.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Security.DTOs;
using Microsoft.Extensions.DependencyInjection;

namespace GSTCompliance.Cli;

/// <summary>
/// Console start standing in for the absent desktop shell: composes every layer, prepares the
/// database, prints the licence status, signs the user in and runs one job command.
/// Usage: gstc &lt;command&gt; [--name value ...] [--user NAME --password PASSWORD]
/// </summary>
public static class Program
{
    /// <summary>
    /// IgnoreCycles writes null for a reference that is already being written, instead of throwing
    /// on a cycle; the modifier runs on each type's contract, so HidePasswords sees every
    /// serialised type.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        Converters = { new JsonStringEnumConverter() },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { HidePasswords } }
    };

    /// <summary>Users print without their password hash and salt, as the shell never showed them.</summary>
    private static void HidePasswords(JsonTypeInfo info)
    {
        if (info.Type != typeof(AppUserDto)) return;
        // ToList copies the matches first, because removing from info.Properties while enumerating
        // it directly would throw.
        foreach (var property in info.Properties.Where(x => x.Name is nameof(AppUserDto.PasswordHash) or nameof(AppUserDto.PasswordSalt)).ToList())
            info.Properties.Remove(property);
    }

    public static async Task<int> Main(string[] argv)
    {
        var args = CliArgs.Parse(argv);
        var commands = Commands.All.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
        if (args.Command is null || !commands.TryGetValue(args.Command, out var command))
        {
            Console.WriteLine("Commands:");
            foreach (var c in commands.Values) Console.WriteLine($"  {c.Name} {c.Usage}");
            // No command name gives 0, since that is a plain request for the list; an unknown name
            // gives 2.
            return args.Command is null ? 0 : 2;
        }

        await using var services = Composition.Build();
        try
        {
            Composition.PrepareDatabase(services);
            var licence = await services.GetRequiredService<ILicenseService>().GetCurrentStatusAsync();
            // Written to standard error so that standard output carries only the command's result.
            Console.Error.WriteLine($"Licence: {licence.Status}");

            if (command.NeedsUser)
                await SignInAsync(services, args);

            // SignInAsync was given the root provider, while the command gets this scope's
            // provider, so the command sees the signed-in user only if ICurrentUserService is
            // shared between the two rather than scoped.
            using var scope = services.CreateScope();
            var result = await command.Run(args, scope.ServiceProvider);
            if (result is not null)
                Console.WriteLine(result as string ?? JsonSerializer.Serialize(result, Json));
            return 0;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Console.Error.WriteLine($"Error: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Signs in as the shell did: the credentials go through IUserManagementService and the
    /// signed-in user is put on ICurrentUserService, whose permissions the services demand.
    /// </summary>
    public static async Task<LoginResultDto> SignInAsync(IServiceProvider services, CliArgs args)
    {
        // The options take precedence over GSTC_USER and GSTC_PASSWORD; with neither set, Get
        // throws ArgumentException, for example "--user is required."
        var userName = args.Get("user", Environment.GetEnvironmentVariable("GSTC_USER"));
        var password = args.Get("password", Environment.GetEnvironmentVariable("GSTC_PASSWORD"));
        var login = await services.GetRequiredService<IUserManagementService>()
            .AuthenticateAsync(new LoginRequest { UserOrEmail = userName, Password = password });
        services.GetRequiredService<ICurrentUserService>().SignIn(
            login.User.Id, login.User.UserName, login.User.Email, login.Role?.RoleName, login.Permissions);
        return login;
    }
}

public sealed record Command(string Name, string Usage, bool NeedsUser, Func<CliArgs, IServiceProvider, Task<object?>> Run);

/// <summary>The command name followed by --name value pairs; a flag without a value reads as "true".</summary>
public sealed class CliArgs
{
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);
    public string? Command { get; private init; }

    public static CliArgs Parse(string[] argv)
    {
        // The command is the first token that does not start with --, so it has to come before the
        // options. In "login --user ann" it is login, and the loop below skips that token.
        var args = new CliArgs { Command = argv.FirstOrDefault(x => !x.StartsWith("--")) };
        for (var i = 0; i < argv.Length; i++)
        {
            if (!argv[i].StartsWith("--")) continue;
            // An option takes the next token as its value unless that token starts with --. For
            // example, --must-change --id 5 gives must-change=true and id=5; a repeated option
            // keeps its last value.
            var hasValue = i + 1 < argv.Length && !argv[i + 1].StartsWith("--");
            args._values[argv[i][2..]] = hasValue ? argv[++i] : "true";
        }
        return args;
    }

    /// <summary>
    /// A null fallback makes the option required; callers pass an empty string to make an option
    /// optional with an empty default.
    /// </summary>
    public string Get(string name, string? fallback = null) =>
        _values.TryGetValue(name, out var value) ? value
        : fallback ?? throw new ArgumentException($"--{name} is required.");

    public string? Opt(string name) => _values.TryGetValue(name, out var value) ? value : null;
    public Guid Id(string name) => Guid.Parse(Get(name));
    public Guid? OptId(string name) => Opt(name) is { } value ? Guid.Parse(value) : null;
    public DateTime? OptDate(string name) => Opt(name) is null ? null : Date(name);
    /// <summary>
    /// The invariant culture treats "." as the decimal point, so 1.5 reads as one and a half
    /// whatever the machine's culture.
    /// </summary>
    public decimal Dec(string name, decimal fallback) => Opt(name) is { } value ? decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture) : fallback;
    public bool Flag(string name) => Opt(name) is { } value && bool.Parse(value);
    public DateTime Date(string name) => DateTime.Parse(Get(name), System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Letter case is ignored, and Enum.Parse also accepts a number, even one that no member has.
    /// </summary>
    public T Enum<T>(string name) where T : struct, System.Enum => System.Enum.Parse<T>(Get(name), true);
    public T Enum<T>(string name, T fallback) where T : struct, System.Enum =>
        Opt(name) is { } value ? System.Enum.Parse<T>(value, true) : fallback;
    public T? OptEnum<T>(string name) where T : struct, System.Enum => Opt(name) is null ? null : Enum<T>(name);
}
