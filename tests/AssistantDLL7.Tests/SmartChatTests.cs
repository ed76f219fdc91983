using Xunit;

namespace AssistantDLL7.Tests;

[Collection("services")]
public class SmartChatTests
{
    private static readonly string LongMessage = string.Join(" ", Enumerable.Range(1, 60).Select(i => "word" + i));
    private readonly Fixture _fixture;

    public SmartChatTests(Fixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public void LongMessagesAreCompressedThroughTheModel()
    {
        var chat = new SmartChat();
        chat.AddMessage("short one", "user");
        chat.AddMessage(LongMessage, "user");

        Assert.False(chat.Messages[0].IsOptimized);
        var compressed = chat.Messages[1];
        Assert.True(compressed.IsOptimized, compressed.LastErrorMessage);
        Assert.StartsWith("word1 word2", compressed.OptimizedMessage);
        Assert.DoesNotContain("word31", compressed.OptimizedMessage);
        Assert.True(compressed.TokensOptimized < compressed.Tokens);
        Assert.Contains("Optimized: word1", chat.GetChatHistory());

        var manual = new SmartChat { AutoOptimizeMessages = false };
        manual.AddMessage(LongMessage, "user");
        manual.OptimizeMessages();
        Assert.False(manual.Messages[0].IsOptimized);
        manual.OptimizeAfterMessagesCount = 1;
        manual.OptimizeAfterTokensCount = 1;
        manual.OptimizeMessages();
        Assert.True(manual.Messages[0].IsOptimized);
    }

    [Fact]
    public async Task ContextShiftingDropsOrShiftsTaggedPairs()
    {
        foreach (var delete in new[] { true, false })
        {
            var chat = new SmartChat { AutoOptimizeMessages = false, ContextShiftMsgCount = 4, DeleteShiftedMessages = delete };
            AddTaggedPairs(chat, 3);

            Assert.Equal(new[] { "be helpful", "question 3", "answer 3" }, chat.ContextMessages.Select(m => m.Message));
            Assert.Equal(delete ? 3 : 7, chat.Messages.Count);
            Assert.Equal(delete ? 0 : 4, chat.MsgShiftedCount);
            Assert.Equal(7, chat.OriginalMsgCount);

            // Token shifting alone: before each new message the context falls below the limit.
            var byTokens = new SmartChat { AutoOptimizeMessages = false, ContextShiftMsgCount = 0, ContextShiftTokensCount = 6, DeleteShiftedMessages = delete };
            await Task.Run(() => AddTaggedPairs(byTokens, 4)).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(new[] { "be helpful", "question 4", "answer 4" }, byTokens.ContextMessages.Select(m => m.Message));
            Assert.Equal(delete ? 0 : 6, byTokens.MsgShiftedCount);
        }
    }

    private static void AddTaggedPairs(SmartChat chat, int count)
    {
        chat.AddMessage("be helpful", "system");
        for (var i = 1; i <= count; i++)
        {
            chat.AddMessage("question " + i, "user", i.ToString());
            chat.AddMessage("answer " + i, "assistant", i.ToString());
        }
    }

    [Fact]
    public void ManagerSavesChecksOwnerDeletesAndDropsExpiredChats()
    {
        var folder = Path.Combine(_fixture.Folder, "smartchats");
        var manager = new SmartChatManager(folder) { AutoOptimizeAllChats = false };
        var chat = manager.CreateChat(7);
        chat.AddMessage("remember the milk", "user");
        var expired = manager.CreateChat(7);
        expired.DateExpires = DateTime.Now.AddMinutes(-1);
        expired.SaveToFile();

        var reloaded = new SmartChatManager(folder).GetChat(chat.ChatId, 7);
        Assert.Equal("remember the milk", Assert.Single(reloaded!.Messages).Message);
        Assert.Null(new SmartChatManager(folder).GetChat(chat.ChatId, 8));

        var preloaded = new SmartChatManager(folder, preloadAllChats: true);
        Assert.Equal(chat.ChatId, Assert.Single(preloaded.Chats).ChatId);
        var fromFile = preloaded.GetChat(chat.ChatId, 7)!;
        Assert.Equal((1, chat.DateCreated), (fromFile.OriginalMsgCount, fromFile.DateCreated));
        Assert.False(File.Exists(Path.Combine(folder, expired.ChatId.ToString("N") + ".json")));

        preloaded.DeleteChat(chat.ChatId);
        Assert.Empty(preloaded.Chats);
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task SmartChatIsTheContextOfAChatQuery()
    {
        var smart = new SmartChat { AutoOptimizeMessages = false };
        smart.AddMessage("earlier question", "user");
        smart.AddMessage("earlier answer", "assistant");

        var response = await new IA("tok-main").QueryComplete(new GPTRequest { Prompt = "next question", ChatID = smart.ChatId, SmartChatObject = smart });
        Assert.Equal("next question [messages: 3]", response.Response);
    }
}
