/*
 * Does a host's part and no more: creates the IADB database (through the SQL Server stand-in, a
 * SQLite file), adds a user with an OpenAI provider, engine and key when the database is empty,
 * then authenticates with the user's token and sends the prompt from the command line through
 * IA.QueryComplete.
 */
using AssistantDLL7;
using AssistantDLL7.Models;

var prompt = args.Length > 0 ? string.Join(" ", args) : "Hello from the example";

using (var db = new IADBContext())
{
    db.Database.EnsureCreated();
    if (!db.Users.Any())
    {
        var provider = new Provider { providerID = 1, Name = "OpenAI" };
        var account = new MasterAccount { macUID = Guid.NewGuid(), Name = "example", dtCreated = DateTime.Now };
        db.Engines.Add(new Engine { ID = "gpt-5-mini", Name = "GPT-5 mini", provider = provider, Enabled = true, MaxTokensReq = 4000 });
        db.MasterKeys.Add(new MasterKey { mac = account, provider = provider, Name = "example", Key = "sk-example", Valid = true, dtCreated = DateTime.Now });
        db.Users.Add(new User { Login = "example", Token = "example-token", Enabled = true, MaxTokens = 1000, mac = account, dtCreated = DateTime.Now });
        db.SaveChanges();
    }
}

var ia = new IA("example-token");
var response = await ia.QueryComplete(new GPTRequest { Prompt = prompt });
Console.WriteLine(response.Success ? response.Response : $"{response.Response} {response.FinishReason}");
