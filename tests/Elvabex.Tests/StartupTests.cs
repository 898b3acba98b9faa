using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using Autodesk.AutoCAD.Runtime;
using Elvabex.Core;
using Elvabex.Plugin;
using Xunit;

namespace Elvabex.Tests;

/// <summary>Start-up: the command each ribbon button sends is registered, and R3's signed-in state
/// that every sign-in gate reads.</summary>
public class StartupTests : IClassFixture<SiteFixture>
{
    static readonly Assembly Plugin = typeof(PluginApp).Assembly;

    /// <summary>The global names of every [CommandMethod] in the plug-in, found as the host finds them.</summary>
    static HashSet<string> Registered()
    {
        Type[] types;
        try { types = Plugin.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }   // the windows need WPF
        return types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
            .SelectMany(m => m.GetCustomAttributes<CommandMethodAttribute>())
            .Where(c => c.GroupName == "ELVABEX").Select(c => c.GlobalName).ToHashSet();
    }

    /// <summary>The strings a type's static initializer loads (its button tables), read from the IL
    /// without running it: the ribbon types need WPF to start.</summary>
    static IEnumerable<string> InitializerStrings(string type)
    {
        var init = Plugin.GetType("Elvabex.Plugin." + type)!.TypeInitializer!;
        var il = init.GetMethodBody()!.GetILAsByteArray()!;
        for (int i = 0; i + 4 < il.Length; i++)
            if (il[i] == 0x72 && il[i + 4] == 0x70)                             // ldstr, a user-string token
                yield return init.Module.ResolveString(BitConverter.ToInt32(il, i + 1));
    }

    [Fact]
    public void Every_command_a_button_sends_is_registered()
    {
        var registered = Registered();
        // The button tables (the theme buttons, the import and sheet bars): their command column, sent as "_NAME ".
        Assert.Equal(10, InitializerStrings("CategoryBar").Count(s => s.StartsWith("ELVABEX_")));
        var tables = new[] { "CategoryBar", "ImportBar", "SheetBar" }.SelectMany(InitializerStrings).Where(s => s.StartsWith("ELVABEX_")).ToList();
        Assert.All(tables, c => Assert.Contains(c, registered));
        // Every command text the plug-in hands to SendStringToExecute (ribbon buttons, the statistics
        // map, the search bar and its shortcut), as AutoCAD reads it.
        using var pe = new PEReader(File.OpenRead(Plugin.Location));
        var md = pe.GetMetadataReader();
        var sent = new List<string>();
        for (var h = MetadataTokens.UserStringHandle(1); !h.IsNil; h = md.GetNextHandle(h))
            if (md.GetUserString(h) is { } s && s.StartsWith("_ELVABEX_") && s.EndsWith(" ")) sent.Add(s.Trim().TrimStart('_'));
        Assert.Contains("ELVABEX_STATS_MAP", sent);
        Assert.Contains("ELVABEX_FIND_GO", sent);
        Assert.All(sent, c => Assert.Contains(c, registered));
    }

    [Fact]
    public void Signed_in_state_follows_the_token_and_the_site()
    {
        // SiteWindow's sign-in: SignIn, then the account it shows.
        Assert.True(R3.SignedIn && R3.Ready);
        var account = R3.Account(out var e);
        Assert.Equal(("signed-in", "surveyor@example.com"), (account.State, account.Email));
        Assert.Null(e);

        // The site not answering keeps the account, offline, with its e-mail.
        var site = Environment.GetEnvironmentVariable("ELVABEX_SITE");
        Environment.SetEnvironmentVariable("ELVABEX_SITE", "http://127.0.0.1:" + SiteFixture.FreePort());
        try
        {
            account = R3.Account(out e);
            Assert.Equal(("offline", "surveyor@example.com"), (account.State, account.Email));
            Assert.NotNull(e);
            Assert.True(R3.SignedIn);
        }
        finally { Environment.SetEnvironmentVariable("ELVABEX_SITE", site); }

        // A token the site no longer knows signs out at the next call: the gates ask to sign in again.
        R3.Call(HttpMethod.Post, "/api/auth/signout", null, 10, out _, out _);
        Assert.True(R3.SignedIn);
        Assert.Equal(R3.SignInFirst, R3.Call(HttpMethod.Get, "/api/auth/account", null, 10, out int status, out _));
        Assert.Equal(401, status);
        Assert.False(R3.SignedIn || R3.Ready);
        Assert.Null(R3.Account(out _).State);
        Assert.Null(SiteData.Layers(out e));
        Assert.Equal(R3.SignInFirst, e);
        Assert.Null(R3.SignIn("surveyor@example.com", "any"));
        Assert.True(R3.Ready);
    }
}
