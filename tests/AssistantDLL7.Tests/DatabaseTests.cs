using AssistantDLL7.Models;
using Xunit;

namespace AssistantDLL7.Tests;

[Collection("services")]
public class DatabaseTests
{
    private readonly Fixture _fixture;

    public DatabaseTests(Fixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public void AuthenticatesByTokenAndSessionButNotDisabledOrUnknownUsers()
    {
        Assert.True(new IA("tok-main").Authenticated);
        Assert.False(new IA("tok-disabled").Authenticated);
        Assert.False(new IA("no-such-token").Authenticated);

        var ia = new IA();
        Assert.True(ia.Authenticate(_fixture.Session));
        Assert.True(ia.Authenticated);
        Assert.False(new IA().Authenticate(Guid.NewGuid()));
    }

    [Fact]
    public void ServiceUserNameIsRegisteredFirstAndAuthenticatedOnceLinked()
    {
        Assert.False(new IA("telegram", "alice").Authenticated);
        Assert.Equal(-1, UserHelper.AuthenticateByService("telegram", "alice"));

        using (var db = new IADBContext())
        {
            var value = db.MetaValues.Single(v => v.valueString == "alice" && v.mf.FieldName == "telegram_uid");
            value.valueInt = _fixture.MainUser;
            db.SaveChanges();
        }

        Assert.True(new IA("telegram", "alice").Authenticated);
        Assert.Equal(_fixture.MainUser, UserHelper.AuthenticateByService("telegram", "alice"));
    }

    [Fact]
    public void ChatsBelongToTheirOwnerUntilDestroyed()
    {
        var ia = new IA("tok-main");
        var manager = new ChatManager();
        var chat = ia.CreateEmptyChat();
        Assert.NotEqual(Guid.Empty, chat);
        Assert.True(manager.UserCanChat(chat, _fixture.MainUser));
        Assert.False(manager.UserCanChat(chat, _fixture.OtherUser));
        Assert.False(manager.UserCanChat(Guid.NewGuid(), _fixture.MainUser));
        Assert.True(manager.UserCanChat(ia.NoChat, _fixture.OtherUser));

        var retro = ia.CreateRetroChat(new[]
        {
            new GPTRequest { Prompt = "question one", Response = "answer one" },
            new GPTRequest { Prompt = "question two", Response = "answer two" }
        });
        using (var db = new IADBContext())
            Assert.Equal(new[] { "answer one", "answer two" }, db.Chats.Single(c => c.UID == retro).Queries.OrderBy(q => q.queryID).Select(q => q.Answer));

        manager.DestroyChat(chat);
        Assert.False(manager.UserCanChat(chat, _fixture.MainUser));
    }

    [Fact]
    public void CleanupDropsOnlyExpiredSettingsAndRegHelperReadsUnexpiredOnes()
    {
        using (var db = new IADBContext())
        {
            db.Settings.Add(new Setting { Key = "old", ValueString = "stale", dtCreated = DateTime.Now, dtExpires = DateTime.Now.AddDays(-1) });
            db.Settings.Add(new Setting { Key = "fresh", ValueString = "kept", dtCreated = DateTime.Now, dtExpires = DateTime.Now.AddDays(1) });
            db.SaveChanges();
        }
        Assert.Equal("fallback", RegHelper.GetSettingStringEx("old", "fallback"));

        new IADBHelper().CleanupSettings();

        using (var db = new IADBContext())
        {
            Assert.False(db.Settings.Any(s => s.Key == "old"));
            Assert.True(db.Settings.Any(s => s.Key == "fresh"));
            Assert.True(db.Settings.Any(s => s.Key == "defaultoaikey"));
            Assert.Equal(db.Engines.Single(e => e.ID == "gpt-4o").engineID, new IADBHelper().GetModelID("gpt-4o"));
        }
        Assert.Equal("kept", RegHelper.GetSettingStringEx("fresh", "fallback"));
        Assert.Equal(0, new IADBHelper().GetModelID("no-such-model"));
    }

    [Fact]
    public void BalanceRulesCheckTheBudgetAndNeverGoBelowZero()
    {
        var unlimited = _fixture.AddUser("tok-unlimited");
        var poor = _fixture.AddUser("tok-poor-balance", budget: 5);

        Assert.True(BalanceHelper.CheckBalance(unlimited, 100000));
        Assert.True(BalanceHelper.CheckBalance(poor, 5));
        Assert.False(BalanceHelper.CheckBalance(poor, 6));
        // A negative request asks for that percentage of the query length: 50% of 20 is 10, 20% of 20 is 4.
        Assert.False(BalanceHelper.CheckBalance(poor, -50, 20));
        Assert.True(BalanceHelper.CheckBalance(poor, -20, 20));

        BalanceHelper.ConsumeBalance(poor, 3);
        BalanceHelper.ConsumeBalance(poor, 100);
        using var db = new IADBContext();
        Assert.Equal(0, db.Users.Single(u => u.userID == poor).TokenBudget);
    }
}
