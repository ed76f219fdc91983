using System.Net;
using AssistantDLL7.Models;
using StandIn;
using Xunit;

// The tests share one SQLite database and the static WebCache, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AssistantDLL7.Tests;

[CollectionDefinition("services")]
public class ServicesCollection : ICollectionFixture<Fixture>
{
}

/// <summary>
/// Starts the stand-in services once, points HttpClient at its proxy, and creates a fresh SQLite
/// database (through the SQL Server stand-in) with the rows that the jobs need.
/// </summary>
public sealed class Fixture : IAsyncLifetime
{
    public StandInServer Server { get; private set; } = null!;
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "assistantdll7-tests-" + Guid.NewGuid().ToString("N"));
    public int MainUser { get; private set; }
    public int OtherUser { get; private set; }
    public int ProfileID { get; private set; }
    public Guid Session { get; } = Guid.NewGuid();

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", Folder);
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "sk-ant-test");
        Server = await StandInServer.StartAsync(0, 0);
        HttpClient.DefaultProxy = new WebProxy(Server.ProxyUri) { BypassProxyOnLocal = true };

        using var db = new IADBContext();
        db.Database.EnsureCreated();
        var now = DateTime.Now;
        var openAI = new Provider { providerID = 1, Name = "OpenAI" };
        var ollama = new Provider { providerID = 2, Name = "Ollama" };
        var mac = new MasterAccount { macUID = Guid.NewGuid(), Name = "main", dtCreated = now };
        db.MasterAccounts.Add(new MasterAccount { macUID = Guid.NewGuid(), Name = "keyless", dtCreated = now });
        db.MasterKeys.Add(new MasterKey { mac = mac, provider = openAI, Name = "main", Key = "sk-user", Valid = true, dtCreated = now });

        Engine AddEngine(string id, Provider provider, string? endpoint = null)
        {
            var engine = new Engine { ID = id, Name = id, provider = provider, Endpoint = endpoint, Enabled = true, MaxTokensReq = 4000 };
            db.Engines.Add(engine);
            return engine;
        }
        foreach (var id in new[] { "gpt-5-mini", "gpt-image-1.5", "dall-e-3", "gpt-3.5-turbo-0125", "gpt4", "gpt3.5-turbo" })
            AddEngine(id, openAI);
        var gpt4o = AddEngine("gpt-4o", openAI);
        var davinci = AddEngine("DaVinci", openAI, "https://api.openai.com/v1/completions");
        AddEngine("DavinciCodex", openAI, "https://api.openai.com/v1/completions");
        AddEngine("llama3.2", ollama);

        db.Settings.Add(new Setting { Key = "defaultoaikey", ValueString = "sk-default", dtCreated = now });
        db.Settings.Add(new Setting { Key = "defaultoaimodel", ValueString = "gpt-5-mini", dtCreated = now });
        db.ChatCommands.Add(new ChatCommand { Keyword = "ask", engine = gpt4o, macs = { mac } });
        var profile = new oaiProfile { UID = "fix", engine = davinci, Template = "Fix [$code] in [$$lang][$stop]", StopSequence = "###", Prefix = ">> ", MaxTokens = 50 };
        db.oaiProfiles.Add(profile);
        db.SaveChanges();
        ProfileID = profile.profileID;

        MainUser = AddUser("tok-main");
        OtherUser = AddUser("tok-other");
        AddUser("tok-disabled", enabled: false);
        AddUser("tok-keyless", account: "keyless");
        db.ClientSessions.Add(new ClientSession { sessionID = Session, userID = MainUser, dtCreated = now });
        db.SaveChanges();
    }

    /// <summary>Adds an enabled user of the "main" account (which holds the OpenAI key) and returns its ID.</summary>
    public int AddUser(string token, int? budget = null, bool enabled = true, string account = "main")
    {
        using var db = new IADBContext();
        var user = new User { Login = token, Token = token, Enabled = enabled, MaxTokens = 1000, TokenBudget = budget, Trace = true, dtCreated = DateTime.Now };
        user.macID = db.MasterAccounts.Where(m => m.Name == account).Select(m => m.macID).First();
        db.Users.Add(user);
        db.SaveChanges();
        return user.userID;
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        Directory.Delete(Folder, true);
    }
}
